/*
 * Lists active WASAPI render endpoints and plays an RtpAudioBuffer through one of them in shared
 * mode. It returns a handle that disposes the player first and then the endpoint.
 */
using System;
using System.Collections.Generic;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Galvonix.RtpPlay;

internal sealed record PlaybackDevice(string Id, string Name)
{
	public static List<PlaybackDevice> List()
	{
		using var enumerator = new MMDeviceEnumerator();
		var devices = new List<PlaybackDevice>();
		foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
			using (device) devices.Add(new PlaybackDevice(device.ID, device.FriendlyName));
		return devices;
	}

	public IDisposable Open(RtpAudioBuffer buffer, Action<string> failure)
	{
		using var enumerator = new MMDeviceEnumerator();
		var endpoint = enumerator.GetDevice(Id);
		WasapiOut? player = null;
		try
		{
			player = new WasapiOut(endpoint, AudioClientShareMode.Shared, true, 60);
			// Only stops caused by an exception are reported; a normal stop calls nothing.
			player.PlaybackStopped += (_, args) => { if (args.Exception is not null) failure(args.Exception.Message); };
			player.Init(buffer);
			player.Play();
			return new Playback(player, endpoint);
		}
		catch
		{
			// A player and endpoint that were only partly set up are released before rethrowing;
			// on success, Playback takes ownership of both.
			player?.Dispose();
			endpoint.Dispose();
			throw;
		}
	}

	private sealed class Playback(WasapiOut player, MMDevice endpoint) : IDisposable
	{
		public void Dispose()
		{
			try { player.Dispose(); }
			finally { endpoint.Dispose(); }
		}
	}
}
