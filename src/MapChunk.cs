/*
 * Builds one chunk of the level map. Awake places a tile copy under each child of the level
 * container and a flag under the last child. Configure maps the chunk index to a run of level
 * indexes and configures every tile and the flag from it.
 */
using Core.Utils;
using System;
using UnityEngine;
using UnityEngine.UI;

public class MapChunk : MonoBehaviour
{
    [SerializeField]
    private LevelTile m_levelTileModel;
    [SerializeField]
    private Transform m_levelContainer;
    [SerializeField]
    private MapFlag m_flagPrefab;

    private Image m_background;
    private LevelTile[] m_levelTiles;
    private MapFlag m_flag;

    private void Awake()
    {
        m_background = GetComponent<Image>();

        int childCount = m_levelContainer.childCount;

        m_levelTiles = new LevelTile[childCount];

        for (int i = 0; i < childCount; i++)
        {
            m_levelTiles[i] = Instantiate(m_levelTileModel, m_levelContainer.GetChild(i), false);
        }

        m_flag = Instantiate(m_flagPrefab, m_levelContainer.GetChild(childCount - 1), false);

    }

    public LevelTile GetTile(int i)
    {
        return m_levelTiles[i];
    }

    public Color GetColor()
    {
        return m_background.color;
    }

    public void Configure(TensServerObjects.LevelSettings[] levels, int chunkIndex, Action<int> onLevelClicked, Action onCompletedChunk)
    {
        if (chunkIndex >= 0)
        {
            int numLevelsPerChunk = m_levelTiles.Length;

            // Example: five tiles and chunk 2 cover levels 10 to 14, and levels past the settings
            // array get null settings. The flag gets 15, the first level after the chunk.
            int levelIndexOffset = numLevelsPerChunk * chunkIndex;
            for (int i = 0; i < numLevelsPerChunk; i++)
            {
                int levelIndex = i + levelIndexOffset;

                TensServerObjects.LevelSettings settings = levelIndex < levels.Length ? levels[levelIndex] : null;
                m_levelTiles[i].Configure(levelIndex, settings, onLevelClicked, i == numLevelsPerChunk - 1 ? onCompletedChunk : null);
            }

            m_flag.Configure(levelIndexOffset + m_levelContainer.childCount);

            int levelJustCompleted = MonoSingleton<LevelManager>.Instance.GetJustCompletedLevel();
            // This runs after the tiles have read the just-completed level, so clearing it here
            // cannot change their setup. A negative chunk index skips all of this.
            if (levelJustCompleted >= levelIndexOffset && levelJustCompleted < levelIndexOffset+ numLevelsPerChunk)
            {
                MonoSingleton<LevelManager>.Instance.ResetJustCompleted();
            }

        }
    }



}
