using AlleRen.Controller.Base;
using AlleRen.Model;
using AlleRen.Tools;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using wDevicePortable;

namespace AlleRen.Controller;

/// <summary>
/// Decides every 30 seconds whether to call Helper.FeedWatchdog, using connection state from
/// MainController and per-controller activity flags. A reboot marker file carries the
/// watchdog-restart state across a restart.
/// </summary>
public class WatchdogController:BaseController
{
	private readonly MainController _main;
	protected override string LOG_CAT => "Watchdog";
	/// <summary>
	/// Keyed by controller name. Filled only on Linux, so elsewhere it stays empty.
	/// </summary>
	public Dictionary<string,WatchdogInfo> ControllerWatchdogs { get; } = [];
	/// <summary>
	/// Restarted at startup and whenever the system is healthy, so it measures time since the last
	/// healthy cycle.
	/// </summary>
	private readonly Stopwatch _minimumResetTime = Stopwatch.StartNew();
	private bool noDevicesConfigured;
	private bool rmsConnected;
	private bool devicesConnected;
	private bool systemHasBeenRunning;
	private bool restartedFromWatchdog;

	public WatchdogController(MainController mainController)
	{
		_main = mainController;
		if (!Helper.IsLinux)
			return;

		CreateWatchdogs();

		systemHasBeenRunning = false;
	}

	protected override void OnBeforeStart()
	{
		if (!Helper.IsLinux)
			return;

		// Starts the 240-minute grace window at startup.
		_minimumResetTime.Restart();
		GetWatchdogRebootIndicator();

		// Wait and see if we have restarted because of the Watchdog
		Thread.Sleep(10000);
		// The marker is reset only after the ten-second wait, so only this startup read can see
		// "true".
		Helper.FeedWatchdog("active");
		ResetWatchdogRebootIndicator();
	}

	protected override void OnAfterStop()
	{
		if (!Helper.IsLinux)
			return;
	}

	protected override void ControlLoop()
	{
		if (!Helper.IsLinux)
			return;
		do
		{
			UpdateConditions();
			// A DeviceSerial of 0 always feeds. Otherwise feeding needs a device or web-service
			// connection and every controller flag set.
			if ((Settings.Instance.DeviceSerial == 0) || ((devicesConnected || rmsConnected) && ControllerWatchdogsOk()))
			{
				Helper.FeedWatchdog("active");

				systemHasBeenRunning = true;
				_minimumResetTime.Restart();
			}
			else if (!ControllerWatchdogsOk() || RestartConditions())
			{
				CLog.Instance.Write($"No watchdog received. Reboot system!", LOG_CAT);
				// Writes "true" to the marker and does not feed, so the next start reads
				// restartedFromWatchdog as true.
				RestartConverter();
				LogRestartConditions();
				var closedPorts = wDevicePortable.PortDriver.Port.CloseAllOpenPorts();
				CLog.Instance.Write($"Close {closedPorts.Count} communication port(s).", LOG_CAT);
				_main.StopMonitoring();
			}
			else if (_minimumResetTime.Elapsed.TotalMinutes <= 240)
			{
				// Reached when no restart condition holds, for example after a watchdog reboot
				// with nothing connected. Feeding continues until 240 minutes pass without a
				// healthy cycle, after which nothing is fed.
				Helper.FeedWatchdog("active");
				CLog.Instance.Write($"Keep running 4h.", LOG_CAT);
			}
			// Clears every flag, so each controller's flag must be set true again within the next
			// 30 seconds or the next check fails.
			ResetWatchdogs();
		} while (!AbortEvent.Wait(30 * 1000));
	}

	/// <summary>
	/// True only before the system has ever been healthy and when it was not started by a watchdog
	/// reboot. This stops a second reboot straight after the first.
	/// </summary>
	private bool RestartConditions()
	{
		return
			!noDevicesConfigured &&
			!rmsConnected &&
			!devicesConnected &&
			!systemHasBeenRunning &&
			!restartedFromWatchdog;
	}

	private void LogRestartConditions()
	{
		CLog.Instance.Write(
			$"WD-ReBoot: {noDevicesConfigured} {devicesConnected} {rmsConnected} {systemHasBeenRunning} {restartedFromWatchdog} - Running {Math.Round(_minimumResetTime.Elapsed.TotalMinutes, 1)}min", LOG_CAT);
	}

	/// <summary>
	/// Flags start true, so the first check passes before any controller reports.
	/// </summary>
	private void CreateWatchdogs()
	{
		ControllerWatchdogs.Clear();
		var controllers = new[] { nameof(MonitoringController), nameof(RFGatewayController), nameof(WebServiceController) };

		foreach (var controller in controllers)
		{
			var watchdog = new WatchdogInfo
			{
				ControllerName = controller,
				IsControllerActive = true,
				LastWatchdogTime = DateTime.UtcNow
			};
			ControllerWatchdogs.Add(controller, watchdog);
		}
	}

	private void ResetWatchdogs()
	{
		foreach (var watchdogKeyValue in ControllerWatchdogs)
			watchdogKeyValue.Value.IsControllerActive = false;
	}

	/// <summary>
	/// Passes when every flag is set. It also passes for an empty dictionary, because 0 equals 0.
	/// </summary>
	private bool ControllerWatchdogsOk()
	{
		var totalWatchdogs = ControllerWatchdogs.Count;
		var activeWatchdogs = 0;
		string notActiveControllers = string.Empty;

		foreach (var watchdogKeyValue in ControllerWatchdogs)
		{
			var controllerName = watchdogKeyValue.Key;
			var watchdogInfo = watchdogKeyValue.Value;

			if (watchdogInfo.IsControllerActive)
				activeWatchdogs++;
			else
				notActiveControllers += controllerName + "; ";
		}

		var result = activeWatchdogs == totalWatchdogs;
		if (!result)
			CLog.Instance.Write($"Controller(s) not active: {notActiveControllers}", LOG_CAT);
		return result;
	}

	private void UpdateConditions()
	{
		CheckIsNoDeviceConfigured();
		CheckDevicesConnected();
		CheckRmsConnected();
	}

	private void CheckRmsConnected()
	{
		rmsConnected = _main.WebServiceIsConnected();
	}

	private void CheckDevicesConnected()
	{
		devicesConnected = _main.IsDeviceConnected();
	}

	private void CheckIsNoDeviceConfigured()
	{
		noDevicesConfigured = _main.IsNoDeviceConfigured();
	}

	private void GetWatchdogRebootIndicator()
	{
		var appPath = new Uri(AppContext.BaseDirectory).LocalPath;
		var watchdogFileName = Path.Combine(Path.GetDirectoryName(appPath), "WDRebootIndicator.log");
		// OpenOrCreate makes an empty file if none exists. bool.TryParse then fails, and
		// restartedFromWatchdog becomes false.
		using var watchdogFileStream = new FileStream(watchdogFileName, FileMode.OpenOrCreate);
		using var sr = new StreamReader(watchdogFileStream);
		var reboot = sr.ReadToEnd();

		if (!bool.TryParse(reboot, out restartedFromWatchdog))
			CLog.Instance.Write($"Empty watchdog file detected.", LOG_CAT);
	}

	public class WatchdogInfo
	{
		public string ControllerName { get; set; }
		public DateTime LastWatchdogTime { get; set; }
		public bool IsControllerActive { get; set; }
	}

	private static void RestartConverter()
	{
		var appPath = new Uri(AppContext.BaseDirectory).LocalPath;
		var watchdogFileName = Path.Combine(Path.GetDirectoryName(appPath), "WDRebootIndicator.log");
		// Passing false as the second argument overwrites the file rather than appending, so it
		// holds a single "true" or "false".
		using var sw = new StreamWriter(watchdogFileName, false);
		sw.Write("true");
	}

	private static void ResetWatchdogRebootIndicator()
	{
		var appPath = new Uri(AppContext.BaseDirectory).LocalPath;
		var watchdogFileName = Path.Combine(Path.GetDirectoryName(appPath), "WDRebootIndicator.log");
		using var sw = new StreamWriter(watchdogFileName, false);
		sw.Write("false");
	}
}
