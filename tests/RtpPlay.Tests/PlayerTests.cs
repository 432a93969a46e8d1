/*
 * Unit tests for the RTP packet parser, the receiver, the audio buffer, the settings store and the
 * licence check. A module initializer first points the per-user data folder at one temporary
 * folder, which every test in the run then shares. The receiver test sends real UDP datagrams over
 * loopback and polls for the outcome, while the other tests call their classes directly.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Xunit;

namespace Galvonix.RtpPlay;

internal static class DataFolder
{
	/// <summary>
	/// Runs before any test, so that PlayerSettings.Folder lies in a temporary folder and the
	/// user's own settings and licence are never touched. On Linux LocalApplicationData follows
	/// XDG_DATA_HOME, and GetFolderPath gives an empty path while that folder does not exist.
	/// </summary>
	[ModuleInitializer]
	internal static void Isolate() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("RtpPlay.Tests").FullName);
}

public sealed class RtpPacketTests
{
	[Fact]
	public void ReadsPastCsrcsExtensionAndPadding()
	{
		// Version 2 with padding, extension and two CSRCs; marker set on payload type 96.
		byte[] bytes = Convert.FromHexString("B2E0123401020304A1B2C3D4" + "0000000100000002" + "BEDE0001AAAAAAAA" + "112233445566" + "000003");
		Assert.True(RtpPacket.TryRead(bytes, out var packet));
		Assert.Equal(new RtpPacket(96, 0x1234, 0x01020304, 0xA1B2C3D4, 28, 6), packet);
	}

	[Theory]
	[InlineData("8060000100000000000000")]
	[InlineData("40600001000000000000000000000000")]
	[InlineData("A060000100000000000000000100")]
	[InlineData("A06000010000000000000000000A")]
	public void RefusesShortWrongVersionAndBadPadding(string hex) => Assert.False(RtpPacket.TryRead(Convert.FromHexString(hex), out _));
}

public sealed class RtpReceiverTests
{
	/// <summary>
	/// Builds a bare 12-byte RTP header with a zero-filled payload, where 0x80 is version 2 with no
	/// padding, extension or CSRCs. Sequence number and timestamp stay zero, and BitConverter
	/// writes the SSRC in host byte order, which still keeps senders 1 and 2 distinct.
	/// </summary>
	private static byte[] Packet(byte payloadType, uint ssrc, int payloadBytes)
	{
		byte[] bytes = new byte[12 + payloadBytes];
		bytes[0] = 0x80; bytes[1] = payloadType;
		BitConverter.TryWriteBytes(bytes.AsSpan(8), ssrc);
		return bytes;
	}

	/// <summary>
	/// Polls every 10 ms for up to five seconds and returns the last snapshot even when the
	/// condition never held, so the asserts that follow report the real state instead of hanging.
	/// </summary>
	private static ReceiveStatus Poll(RtpReceiver receiver, Func<ReceiveStatus, bool> done)
	{
		var clock = Stopwatch.StartNew();
		ReceiveStatus status;
		while (!done(status = receiver.Snapshot()) && clock.ElapsedMilliseconds < 5000) Thread.Sleep(10);
		return status;
	}

	[Fact]
	public async Task FollowsOneSenderAndIgnoresTheRest()
	{
		RtpAudioBuffer? opened = null;
		await using var receiver = new RtpReceiver(0, 100, new AudioFormat(48000, 1), (buffer, _) => { opened = buffer; return null; });
		using var first = new UdpClient();
		using var second = new UdpClient();
		// Packets go to the port the receiver reports, not to the 0 it was built with.
		var target = new IPEndPoint(IPAddress.Loopback, receiver.Port);

		await first.SendAsync(Packet(100, 1, 20), target);
		var status = Poll(receiver, status => status.State == "Receiving");
		Assert.Equal("Receiving", status.State);
		Assert.Equal(new AudioFormat(48000, 1), status.Format);
		Assert.Equal(1, status.Received);
		Assert.Equal(48000, opened?.WaveFormat.SampleRate);

		// An unknown payload type, a payload of half a frame, and another sender while the first is live.
		await first.SendAsync(Packet(0, 1, 20), target);
		// Mono 16-bit frames take 2 bytes each, so 21 payload bytes end halfway through a frame.
		await first.SendAsync(Packet(100, 1, 21), target);
		await second.SendAsync(Packet(100, 2, 20), target);
		// The test waits for all three packets to be ignored, then checks that Received has not
		// moved from 1.
		status = Poll(receiver, status => status.Ignored == 3);
		Assert.Equal(3, status.Ignored);
		Assert.Equal(1, status.Received);
	}
}

public sealed class RtpAudioBufferTests
{
	[Fact]
	public void PlaysInOrderAndCountsDuplicatesLateAndMissing()
	{
		// Positions here count 16-bit mono frames: the first push fills frames 0 to 99, and the
		// second starts at frame 150, which leaves frames 100 to 149 empty.
		var buffer = new RtpAudioBuffer(new AudioFormat(1000, 1));
		// 100 frames starting with -32768 and 0x1234, then 50 frames of 0x0101 after a 50-frame hole.
		byte[] first = new byte[200], second = new byte[100];
		first[0] = 0x80; first[2] = 0x12; first[3] = 0x34;
		Array.Fill(second, (byte)1);
		Assert.True(buffer.Push(0, first));
		Assert.False(buffer.Push(0, first));
		Assert.True(buffer.Push(150, second));

		byte[] played = new byte[400];
		Assert.Equal(400, buffer.Read(played, 0, 400));
		// The big-endian 0x8000 (-32768) and 0x1234 come out little-endian as 00 80 and 34 12.
		Assert.Equal(new byte[] { 0x00, 0x80, 0x34, 0x12 }, played[..4]);
		Assert.All(played[200..300], sample => Assert.Equal(0, sample));
		Assert.All(played[300..], sample => Assert.Equal(1, sample));
		// Frame 0 has already been played, so this push is refused as late.
		Assert.False(buffer.Push(0, first));
		// The 50 is the hole of frames 100 to 149, and the two 1s count the duplicate push and the
		// late push.
		Assert.Equal((1.0, 1.0, 50L, 1L, 1L), buffer.Snapshot());
	}
}

public sealed class PlayerSettingsTests
{
	[Fact]
	public void SavesAndRepairsOutOfRangeValues()
	{
		new PlayerSettings { Port = 6000, DynamicPayload = 110, DynamicRate = 44100, DynamicChannels = 1, DeviceId = "speaker" }.Save();
		var loaded = PlayerSettings.Load();
		Assert.Equal((6000, 110, 44100, 1, "speaker"), (loaded.Port, loaded.DynamicPayload, loaded.DynamicRate, loaded.DynamicChannels, loaded.DeviceId));

		// Every field except DeviceId lies outside the range Load accepts, and each one falls back
		// to its default.
		File.WriteAllText(Path.Combine(PlayerSettings.Folder, "settings.json"), """{"Port":0,"DynamicPayload":95,"DynamicRate":22050,"DynamicChannels":3,"DeviceId":"speaker"}""");
		loaded = PlayerSettings.Load();
		Assert.Equal((5004, 96, 48000, 2, "speaker"), (loaded.Port, loaded.DynamicPayload, loaded.DynamicRate, loaded.DynamicChannels, loaded.DeviceId));
	}
}

public sealed class LicenceTests
{
	[Fact]
	public void RefusesAForgedSignature()
	{
		string forged = Path.Combine(PlayerSettings.Folder, "forged.lic");
		Directory.CreateDirectory(PlayerSettings.Folder);
		// The signature decodes to 64 bytes, the r‖s length, and the trailing newline still gives
		// three lines, so Check passes its format tests and the refusal comes from VerifyData.
		File.WriteAllText(forged, "galvonix-rtp-play-1\nA. Holder\n" + Convert.ToBase64String(new byte[64]) + "\n");
		var licence = new Licence();
		var error = Assert.Throws<InvalidDataException>(() => licence.Import(forged));
		Assert.Contains("not a valid", error.Message);
		Assert.Null(licence.Holder);
		// Import throws before File.Copy, so no stored licence is left behind for a later start to
		// find.
		Assert.False(File.Exists(Path.Combine(PlayerSettings.Folder, "licence.lic")));
		Assert.Null(new Licence().Holder);
	}
}
