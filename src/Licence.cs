using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Galvonix.RtpPlay;

/// <summary>
/// The imported licence, kept as licence.lic beside the settings. A licence file has three UTF-8
/// lines: the product code, the holder's name, and a base64 ECDSA P-256 / SHA-256 signature of the
/// first two lines joined by "\n", in the 64-byte r‖s form that ECDsa.SignData gives.
/// </summary>
internal sealed class Licence
{
	private const string Product = "galvonix-rtp-play-1";
	// Only the maker holds the private key, so no licence can be made from what ships.
	private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAETQfIqd44IwnjjXYWFbNMdj3MhDa8OslZCVl7pGOCmTHT47ZvSjBjqKw/DokEgLoJGNJOEM8cPImezTkbASfH2g==";
	private static readonly string Stored = Path.Combine(PlayerSettings.Folder, "licence.lic");

	/// <summary>The licensed name, or null while no valid licence is stored.</summary>
	public string? Holder { get; private set; }

	/// <summary>
	/// The stored copy is checked again on every start, so a copy edited by hand is not trusted. A
	/// missing or invalid copy leaves the program unlicensed without throwing.
	/// </summary>
	public Licence() => Holder = File.Exists(Stored) ? Check(Stored) : null;

	public void Import(string fileName)
	{
		string holder = Check(fileName) ?? throw new InvalidDataException($"{Path.GetFileName(fileName)} is not a valid Galvonix RTP Play licence.");
		// This does nothing if the folder already exists.
		Directory.CreateDirectory(PlayerSettings.Folder);
		File.Copy(fileName, Stored, overwrite: true);
		Holder = holder;
	}

	public void Remove()
	{
		File.Delete(Stored);
		Holder = null;
	}

	/// <summary>Returns the holder of a valid licence file, or null.</summary>
	private static string? Check(string fileName)
	{
		string[] lines = File.ReadAllLines(fileName, Encoding.UTF8);
		if (lines.Length != 3 || lines[0] != Product || string.IsNullOrWhiteSpace(lines[1])) return null;
		byte[] signature = new byte[lines[2].Length];
		if (!Convert.TryFromBase64String(lines[2], signature, out int length)) return null;
		using ECDsa key = ECDsa.Create();
		key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
		return key.VerifyData(Encoding.UTF8.GetBytes(lines[0] + "\n" + lines[1]), signature.AsSpan(0, length), HashAlgorithmName.SHA256) ? lines[1] : null;
	}
}
