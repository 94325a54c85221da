// Stand-in for the Sentinel LDK licence runtime and key (hasp_net_windows.dll), written from the
// needs of RalveLin.HASPHelper only. This machine has no licence key and no runtime, so every call
// refuses with RuntimeStatus.NoRuntime: it grants no feature, applies no update and gives out no
// licence data.
using System;

namespace Sentinel;

public enum RuntimeStatus
{
	Ok,
	NoRuntime
}

public sealed class LicenceRuntime
{
	/// <summary>
	/// Reads the API version of the installed runtime.
	/// </summary>
	public RuntimeStatus GetVersion(out Version version)
	{
		version = null;
		return FindRuntime();
	}

	/// <summary>
	/// Reads the expiry of a feature from the key; null when the key holds no licence for it.
	/// </summary>
	public RuntimeStatus GetExpiry(int feature, out DateTime? expiry)
	{
		expiry = null;
		return FindRuntime();
	}

	/// <summary>
	/// Logs in to a feature of the key, which succeeds only when the key grants it.
	/// </summary>
	public RuntimeStatus Login(int feature)
	{
		return FindRuntime();
	}

	/// <summary>
	/// Applies a licence update (the text of a .v2c file) to the key.
	/// </summary>
	public RuntimeStatus ApplyUpdate(string update)
	{
		return FindRuntime();
	}

	/// <summary>
	/// Collects the licence request (the text of a .c2v file) for this machine.
	/// </summary>
	public RuntimeStatus GetRequest(out string request)
	{
		request = null;
		return FindRuntime();
	}

	public static string GetReason(RuntimeStatus status)
	{
		return status == RuntimeStatus.NoRuntime
			? "Sentinel runtime not found: no licence key and no runtime are installed on this machine."
			: "Runtime status " + status + ".";
	}

	private static RuntimeStatus FindRuntime()
	{
		// There is no runtime here to find.
		return RuntimeStatus.NoRuntime;
	}
}
