/*
 * Receives RTP audio on a UDP port that accepts both IPv4 and IPv6, follows one sender identified
 * by endpoint and SSRC, and pushes each accepted payload into an RtpAudioBuffer. A background task
 * started by the constructor does all the receiving and opens the output through the supplied
 * callback. State guarded by gate is shared between that task and Snapshot, which builds the
 * status report. DisposeAsync stops the task before it releases the socket.
 */
using System.Net;
using System.Net.Sockets;

namespace Galvonix.RtpPlay;

sealed record ReceiveStatus(string State, string Detail, AudioFormat? Format, double Left, double Right, long Received, long Ignored, long MissingFrames, long Late, long Duplicate);

sealed class RtpReceiver : IAsyncDisposable
{
	readonly UdpClient udp; readonly Task worker; readonly Func<RtpAudioBuffer, Action<string>, IDisposable?> openOutput;
	readonly int dynamicPayload; readonly AudioFormat dynamicFormat;
	readonly CancellationTokenSource cancel = new(); readonly object gate = new();
	RtpAudioBuffer? activeBuffer; string? stream, error; AudioFormat? format;
	long lastPacket, received, ignored;

	public RtpReceiver(int port, int dynamicPayload, AudioFormat dynamicFormat, Func<RtpAudioBuffer, Action<string>, IDisposable?> openOutput)
	{
		this.dynamicPayload = dynamicPayload; this.dynamicFormat = dynamicFormat; this.openOutput = openOutput;
		udp = new(AddressFamily.InterNetworkV6);
		// If setup or binding throws, the socket and cancellation source are released before
		// rethrowing, and no worker is started.
		try { udp.Client.DualMode = true; udp.Client.ExclusiveAddressUse = true; udp.Client.ReceiveBufferSize = 262144; udp.Client.Bind(new IPEndPoint(IPAddress.IPv6Any, port)); }
		catch { udp.Dispose(); cancel.Dispose(); throw; }
		worker = Task.Run(Receive);
	}

	public int Port => ((IPEndPoint)udp.Client.LocalEndPoint!).Port;

	/// <summary>
	/// Types 10 and 11 are matched before the dynamic payload, so a dynamic number of 10 or 11
	/// never uses dynamicFormat, while 103 only maps to 48000 Hz stereo when it isn't the dynamic
	/// number.
	/// </summary>
	AudioFormat? Decode(byte payload) =>
		payload switch {
			10 => new(44100, 2),
			11 => new(44100, 1),
			_ when payload == dynamicPayload => dynamicFormat,
			103 => new(48000, 2),
			_ => null,
		};

	async Task Receive()
	{
		IPEndPoint? endpoint = null; uint ssrc = 0; AudioFormat? current = null;
		RtpAudioBuffer? buffer = null; IDisposable? output = null;
		long lastValid = 0, retryAt = 0;
		try {
			while (!cancel.IsCancellationRequested) {
				var packet = await udp.ReceiveAsync(cancel.Token).ConfigureAwait(false);
				// Rejects a packet if it can't be parsed, has an unknown payload type, isn't a
				// whole number of frames, or holds more than a tenth of a second of audio, such as
				// over 4410 frames at 44100 Hz.
				if (!RtpPacket.TryRead(packet.Buffer, out var rtp) || Decode(rtp.PayloadType) is not AudioFormat value || rtp.Length % value.FrameBytes != 0 || rtp.Length / value.FrameBytes > value.Rate / 10) { lock (gate) ignored++; continue; }
				long now = Environment.TickCount64;
				// After 1.8 s without a valid packet, the stream counts as lost and any sender may
				// take over.
				bool lost = now - lastValid > 1800;
				var same = Equals(endpoint, packet.RemoteEndPoint) && ssrc == rtp.Ssrc;
				if (!same && endpoint is not null && !lost) { lock (gate) ignored++; continue; }
				// A new sender, a format change or a lost stream starts a fresh buffer, and
				// clearing retryAt lets the output open at once.
				if (!same || current != value || lost) {
					output?.Dispose(); output = null; endpoint = packet.RemoteEndPoint; ssrc = rtp.Ssrc; current = value;
					buffer = new(value); retryAt = 0L;
					lock (gate) { activeBuffer = buffer; format = value; stream = $"{endpoint} · PT {rtp.PayloadType}"; error = null; }
				}
				lastValid = now;
				bool added = buffer!.Push(rtp.Timestamp, packet.Buffer.AsSpan(rtp.Offset, rtp.Length));
				bool failed;
				lock (gate) { lastPacket = now; if (added) received++; failed = error != null; }
				// Reopens the output when none is open or its callback has reported an error, at
				// most once per second.
				if ((output is null || failed) && now >= retryAt) {
					output?.Dispose(); output = null; retryAt = now + 1000L;
					try { lock (gate) error = null; output = openOutput(buffer, message => { lock (gate) error = message; }); }
					catch (Exception exception) { lock (gate) error = exception.Message; }
				}
			}
		} catch (OperationCanceledException) when (cancel.IsCancellationRequested) {
		} catch (Exception exception) { lock (gate) error = exception.Message; }
		finally { output?.Dispose(); }
	}

	public ReceiveStatus Snapshot()
	{
		lock (gate) {
			var buffer = activeBuffer?.Snapshot() ?? default;
			// The stream counts as receiving only if a packet arrived within the last 750 ms, and
			// 0 means no packet has arrived yet.
			bool receiving = lastPacket is not 0 && Environment.TickCount64 - lastPacket < 750;
			return new(error is null ? receiving ? "Receiving" : "Waiting for RTP" : "Error", error ?? (receiving ? stream ?? "" : ignored > 0 ? "UDP received. Check the RTP payload type and format." : "No supported RTP audio received yet."), receiving ? format : null, receiving ? buffer.Left : 0.0, receiving ? buffer.Right : 0.0, received, ignored, buffer.Missing, buffer.Late, buffer.Duplicates);
		}
	}

	public async ValueTask DisposeAsync()
	{
		// Cancelling first ends the pending ReceiveAsync, so the worker exits before the socket is
		// disposed.
		cancel.Cancel();
		try { await worker.ConfigureAwait(false); }
		finally { udp.Dispose(); cancel.Dispose(); }
	}
}
