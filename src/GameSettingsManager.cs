using System.Collections;
using Core.Market;
using Core.Utils;
using Evrario;
using TensServerObjects;
using UnityEngine;

/// <summary>
/// Holds the game's server documents (settings, challenge levels, level blocks), read from the
/// copies in Resources, and answers the ad rules that depend on them.
/// </summary>
public class GameSettingsManager : MonoSingleton<GameSettingsManager>
{
	private const string GAME_SETTINGS = "tens_game_settings";
	private const string CHALLENGES = "tens_challenges";
	private const string LEVEL_BLOCKS = "tens_level_blocks";

	private GameSettings m_gameSettings;
	private Challenges m_challenges;
	private LevelBlocks m_levelBlocks;

	protected override void Init()
	{
		m_gameSettings = Load(new GameSettings(), GAME_SETTINGS);
		m_challenges = Load(new Challenges(), CHALLENGES);
		m_levelBlocks = Load(new LevelBlocks(), LEVEL_BLOCKS);
	}

	/// <summary>
	/// Tells the listeners once every singleton made at start is awake.
	/// </summary>
	protected override void Start()
	{
		base.Start();
		TensServerEvents.SendGameSettingsUpdatedEvent();
	}

	private static T Load<T>(T document, string name) where T : ServerObjectDocument
	{
		document.Parse((Hashtable)JSON.JsonDecode(Resources.Load<TextAsset>(name).text));
		return document;
	}

	public GameSettings GetGameSettings()
	{
		return m_gameSettings;
	}

	public Challenges GetChallenges()
	{
		return m_challenges;
	}

	public LevelBlocks GetLevelBlocks()
	{
		return m_levelBlocks;
	}

	public bool ShouldBlockBombAds()
	{
		return m_gameSettings.noAdsGivesFreeBomb && ProductManager.Instance.HasPurchasedNoAds();
	}

	public bool ShouldBlockUndoAds()
	{
		return m_gameSettings.noAdsGivesFreeUndo && ProductManager.Instance.HasPurchasedNoAds();
	}

	public bool ShowAdsIcon()
	{
		return m_gameSettings.adsIconOn;
	}
}
