using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using NAudio.Wave;

namespace Galvonix.RtpPlay;

/// <summary>The decoded 16-bit PCM format of an audio source.</summary>
internal readonly record struct AudioFormat(int Rate, int Channels)
{
    public int FrameBytes => Channels * 2;
    public override string ToString() => $"L16 · {Rate / 1000.0:0.#} kHz · {(Channels == 1 ? "Mono" : "Stereo")}";
}

/// <summary>Jitter buffer feeding NAudio's playback callback. RTP packets
/// arrive on the receive loop; NAudio reads on its audio thread. 120 ms is
/// kept queued for playout, a backlog beyond 500 ms is skipped to the newest
/// 120 ms, missing frames are zero-filled, and real timestamps preserve silence.</summary>
internal sealed class RtpAudioBuffer(AudioFormat format) : IWaveProvider
{
    private AudioFormat format = format;
    private readonly object gate = new();
    private readonly SortedDictionary<long, byte[]> queue = [];
    private uint latestTimestamp;
    private long latestFrame, latestEnd, cursor, firstArrival, lastArrival, missingFrames, latePackets, duplicatePackets;
    private bool primed, haveTimestamp;
    private int leftPeak, rightPeak;

    /// <summary>
    /// This is fixed from the constructor argument.
    /// </summary>
    public WaveFormat WaveFormat { get; } = new(format.Rate, 16, format.Channels);

    /// <summary>Queues one payload; false for a duplicate (looped packet) or one already played.
    /// The payload is 16-bit big-endian PCM and is swapped to little-endian here.</summary>
    public bool Push(uint timestamp, ReadOnlySpan<byte> payload)
    {
        long now = Environment.TickCount64;
        // A trailing partial frame is dropped. For example, 963 stereo bytes become 240 frames, or
        // 960 bytes.
        int packetFrames = payload.Length / format.FrameBytes;
        payload = payload[..(packetFrames * format.FrameBytes)];
        lock (gate)
        {
            // The unsigned difference cast to int survives 32-bit wraparound and gives negative
            // offsets for older packets. For example, latest 0xFFFFFF00 followed by 0x00000040 is
            // +320 frames.
            long frame = haveTimestamp ? latestFrame + unchecked((int)(timestamp - latestTimestamp)) : 0;
            // Two seconds is 96,000 frames at 48 kHz.
            if (!haveTimestamp || now - lastArrival > 500 || Math.Abs(frame - latestFrame) > format.Rate * 2)
            {
                // First packet, a pause of over 500 ms, or a timestamp jump of
                // over two seconds: restart the frame timeline at zero.
                queue.Clear(); primed = false; haveTimestamp = true;
                latestTimestamp = timestamp; latestFrame = latestEnd = frame = 0;
                firstArrival = now;
            }
            lastArrival = now;
            // A packet counts as late only once playout has started and it ends at or before the
            // cursor.
            if (primed && frame + packetFrames <= cursor) { latePackets++; return false; }
            if (queue.ContainsKey(frame)) { duplicatePackets++; return false; }
            // Big-endian wire PCM to Windows little-endian PCM.
            byte[] copy = new byte[payload.Length];
            for (int offset = 0; offset < copy.Length; offset += 2) { copy[offset] = payload[offset + 1]; copy[offset + 1] = payload[offset]; }
            queue.Add(frame, copy);
            // The reference only moves forward, so reordered packets are placed relative to the
            // newest one.
            if (frame >= latestFrame) { latestFrame = frame; latestTimestamp = timestamp; }
            latestEnd = Math.Max(latestEnd, frame + packetFrames);
            while (queue.Count > 256) queue.Remove(queue.First().Key);
            return true;
        }
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        Span<byte> destination = buffer.AsSpan(offset, count);
        // Any frame left unwritten stays silent. Every path returns count, so NAudio never sees
        // the stream end.
        destination.Clear();
        lock (gate)
        {
            if (!haveTimestamp || Environment.TickCount64 - lastArrival > 500) return count;
            int stride = format.FrameBytes;
            if (!primed)
            {
                if (queue.Count == 0) return count;
                long start = queue.First().Key;
                // Playout starts once 120 ms is queued (5,760 frames at 48 kHz), or 120 ms after
                // the first packet, whichever comes first.
                if (latestEnd - start < format.Rate * 120 / 1000 && Environment.TickCount64 - firstArrival < 120) return count;
                cursor = start; primed = true;
            }
            // Never play back a backlog of more than 500 ms: catch up to the
            // most recent 120 ms instead.
            if (latestEnd - cursor > format.Rate / 2)
                cursor = latestEnd - format.Rate * 120 / 1000;
            // Playback has run well past the received audio: drop everything and
            // re-prime a fresh 120 ms cushion when packets resume.
            if (cursor - latestEnd > format.Rate / 12)
            {
                primed = false; queue.Clear(); haveTimestamp = false;
                return count;
            }
            int written = 0, requested = count / stride;
            while (written < requested && queue.Count > 0)
            {
                KeyValuePair<long, byte[]> first = queue.First();
                long end = first.Key + first.Value.Length / stride;
                if (end <= cursor) { queue.Remove(first.Key); continue; }
                if (first.Key > cursor)
                {
                    // A hole before the next packet stays zeroed and is counted as missing.
                    int gap = (int)Math.Min(requested - written, first.Key - cursor);
                    missingFrames += gap;
                    cursor += gap; written += gap;
                    continue;
                }
                int take = (int)Math.Min(requested - written, end - cursor);
                first.Value.AsSpan((int)(cursor - first.Key) * stride, take * stride).CopyTo(destination[(written * stride)..]);
                cursor += take; written += take;
                if (cursor == end) queue.Remove(first.Key);
            }
            // The cursor advances even when the queue runs dry, so it tracks elapsed playback
            // time.
            cursor += requested - written;
            for (int index = 0; index < requested * stride; index += stride)
            {
                // The sample is widened to int first, so -32768 gives 32768 and the peak can reach
                // exactly 1.0.
                int left = Math.Abs((int)BinaryPrimitives.ReadInt16LittleEndian(destination[index..]));
                int right = format.Channels == 1 ? left : Math.Abs((int)BinaryPrimitives.ReadInt16LittleEndian(destination[(index + 2)..]));
                leftPeak = Math.Max(leftPeak, left); rightPeak = Math.Max(rightPeak, right);
            }
        }
        return count;
    }

    /// <summary>Returns the peaks since the last call, resetting them, with the
    /// running missing-frame, late and duplicate counts.</summary>
    public (double Left, double Right, long Missing, long Late, long Duplicates) Snapshot()
    {
        lock (gate)
        {
            var value = (leftPeak / 32768.0, rightPeak / 32768.0, missingFrames, latePackets, duplicatePackets);
            leftPeak = rightPeak = 0; return value;
        }
    }
}
