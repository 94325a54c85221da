using System;
using Sentinel;

namespace RalveLin;

/// <summary>
/// The project's wrapper of the Sentinel licence runtime. Each runtime call is logged through the
/// action given to the constructor, and every refusal of the runtime becomes a HASPException
/// carrying the runtime's reason.
/// </summary>
public class HASPHelper
{
	public enum Features
	{
		CanMOBILEEngineerRun,
		High
	}

	private readonly Action<string> _log;

	private readonly LicenceRuntime _runtime = new LicenceRuntime();

	public HASPHelper()
		: this(null)
	{
	}

	public HASPHelper(Action<string> log)
	{
		_log = log;
	}

	public string GetApiVersion()
	{
		Check("GetVersion", _runtime.GetVersion(out var version));
		return version.ToString();
	}

	/// <summary>
	/// Null when the protection is not installed, that is when the key holds no licence for the
	/// feature.
	/// </summary>
	public DateTime? GetExpireTime(Features feature)
	{
		Check("GetExpiry(" + feature + ")", _runtime.GetExpiry((int)feature, out var expiry));
		return expiry;
	}

	/// <summary>
	/// Throws HASPException when the runtime does not grant the feature.
	/// </summary>
	public void TestFeature(Features feature)
	{
		Check("Login(" + feature + ")", _runtime.Login((int)feature));
	}

	public void UpdateV2C(string v2cText)
	{
		Check("ApplyUpdate", _runtime.ApplyUpdate(v2cText));
	}

	public string GetC2V()
	{
		Check("GetRequest", _runtime.GetRequest(out var c2v));
		return c2v;
	}

	private void Check(string call, RuntimeStatus status)
	{
		_log?.Invoke("HASP call: " + call + " returned " + status);

		if (status != RuntimeStatus.Ok)
		{
			throw new HASPException(LicenceRuntime.GetReason(status));
		}
	}
}

public class HASPException : Exception
{
	public HASPException(string message)
		: base(message)
	{
	}
}
