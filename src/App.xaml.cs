using System.Windows;

namespace Galvonix.RtpPlay;

public partial class App : Application
{
}
