using Core.Utils;
using Evrario;
using UnityEngine;

/// <summary>
/// The game's view of its server connection: the player's credentials and whether this run is the
/// first of a new build.
/// </summary>
public class TensServer : MonoSingleton<TensServer>
{
	private const string LAST_VERSION_KEY = "tens_last_run_version";

	/// <summary>
	/// True for the whole run when the build's version differs from the previous run's.
	/// </summary>
	public bool IsNewVersion { get; private set; }

	public AuthDetails AuthDetails
	{
		get { return Server.Instance.AuthDetails; }
	}

	protected override void Init()
	{
		IsNewVersion = PlayerPrefs.GetString(LAST_VERSION_KEY, string.Empty) != Application.version;
		PlayerPrefs.SetString(LAST_VERSION_KEY, Application.version);
	}
}
