using UI;
using UnityEngine;
using UnityEngine.UI;
using TensServerObjects;
using System.Collections;
using Core.Analytics;
using Core.Utils;
using System.Collections.Generic;

public class ChallengeScreen : UI.Screen
{
    private const string ANIM_CHALLENGESCREENIN = "ChallengeScreenIN";
    private const string ANIM_CHALLENGESCREENOUT = "ChallengeScreenOut";
    private const int LEVELS_PER_CHUNK = 10;
    private const int STARS_PER_LEVEL = 3;
    private const float DECCELERATION_RATIO = 18.0f;
    private const float STOP_THRESHOLD = 0.01f;
    private const float BETWEEN_LEVELS_OFFSET = -100f;
    
    [SerializeField] private UI.Screen m_gameplayScreen;
    [SerializeField] private UI.Screen m_startScreen;
    [SerializeField] private string m_onPressLevelClipName;
    
    private float m_scroll;
    
    // Generator Properties
    [SerializeField] private Transform m_mapContainer;
    [SerializeField] private MapChunk[] m_mapChunkModels;
    [SerializeField] private int m_chunksPerArea;
    private int m_middleLevelChunkIndex;

    [SerializeField] private Text m_nStartsText;
    [SerializeField] private Text m_totalStartsText;
    [SerializeField] private Image m_backGround;
    [SerializeField] private GameObject m_noLivesPopup;
    [SerializeField] private GameObject m_livesPill;

    private LevelSettings[] m_levels;

    private MapChunk m_bottomChunk;
    private MapChunk m_middleChunk;
    private MapChunk m_topChunk;

    private Vector3 m_lastWorldMousePosition;

    private float m_chunkSizeY;
    private float m_chunkWorldSizeY;
    private float m_maxScroll;
    private bool m_autoScroll;
    private float m_initialOffset;

    private float m_scrollSpeed;
    private bool m_dragging;

    private float s_extraScroll = -2f;

    protected override void Awake()
    {
        base.Awake();

        var gameSettings = MonoSingleton<GameSettingsManager>.Instance.GetGameSettings();
        m_livesPill.SetActive(gameSettings.livesSettings.enabled);

        GeneralEvents.SystemBackPressed += OnBackClicked;

        m_chunkSizeY = m_mapChunkModels[0].transform.GetComponent<RectTransform>().sizeDelta.y;
        
        m_levels = LevelManager.Instance.GetChallenges();

        Vector3[] corners = new Vector3[4];
        (m_mapChunkModels[0].transform.GetComponent<RectTransform>()).GetWorldCorners(corners);
        // corners[0] is bottom-left and corners[1] is top-left, so this height comes out negative.
        // Scrolling toward higher chunks therefore drives m_scroll below zero, and m_maxScroll is
        // the most negative value allowed.
        m_chunkWorldSizeY = (corners[0].y-corners[1].y) * ScreenManager.Instance.GetCanvas().transform.localScale.y;

        // Max scroll is the scroll needed to get to the position of the last chunk
	    int chunkCount = m_levels.Length / LEVELS_PER_CHUNK;
        // Chunk count uses integer division, so levels beyond the last full group of 10 get no
        // chunk. A negative s_extraScroll pushes the limit a little past the start of the last
        // chunk.
        m_maxScroll = m_chunkWorldSizeY * (chunkCount-1) + s_extraScroll;

        int initialLevel = LevelManager.Instance.GetCurrentUnlockedLevel();
        //if we just finished a level, we go to that level in the map
        if (LevelManager.Instance.GetJustCompletedLevel() > 0)
            initialLevel = LevelManager.Instance.GetJustCompletedLevel();

        int initialChunk = initialLevel / LEVELS_PER_CHUNK;

        CalculateInitialOffset(initialLevel, initialChunk);
        GenerateInitialChunks(initialChunk);

        StarsCount();
    }

    private void CalculateInitialOffset(int initialLevel, int initialChunk)
    {
        // Position of the level inside its chunk, from 0 to 9. This hard-coded 10 must match
        // LEVELS_PER_CHUNK.
        var levelRelative = initialLevel % 10;
        if (levelRelative < 5)
        {
            if (initialChunk == 0) // we need another offset to be at the beginning and show the menu.
                m_initialOffset = 0f; 
            else
                m_initialOffset = (levelRelative - 5) * BETWEEN_LEVELS_OFFSET;
        }
        else
        {
            // For example, level 27 gives levelRelative 7, so the offset is 2 * -100 = -200 local
            // units. The chunk shifts down so the level comes into view.
            m_initialOffset = (levelRelative - 5) * BETWEEN_LEVELS_OFFSET;
        }
    }

    protected override void Start()
    {
        ConfigureLevels();
    }

    protected override void OnEnable()
    {
        base.OnEnable();
    }

    void StarsCount()
    {
        // Counts the unlocked level as well, which is why the +1 is needed. m_levels must hold at
        // least this many entries, or the indexing below goes out of range.
        int unlocked = LevelManager.Instance.GetCurrentUnlockedLevel() + 1;
        int aux = 0;
        for (int i = 0; i < unlocked; i++)
        {
            aux += LevelTile.GetNumberStars(i, m_levels[i]);
        }
        m_nStartsText.text = aux.ToString();
        // The maximum is three stars for every level counted, including the unlocked one that is
        // not yet played.
        m_totalStartsText.text = (STARS_PER_LEVEL * unlocked).ToString();
    }

    /// <summary>
    /// Generates the initial chunks at the required positions based on the challenge settings and the current level index
    /// </summary>
    private void GenerateInitialChunks(int chunkIndex)
    {
        m_middleLevelChunkIndex = chunkIndex;
        
        // Generate Bottom
        m_bottomChunk = GenerateMapChunk(new Vector3(0, -m_chunkSizeY + m_initialOffset, 0), m_middleLevelChunkIndex - 1);//bottom
        // Generate Middle
        m_middleChunk = GenerateMapChunk(new Vector3(0, m_initialOffset, 0), m_middleLevelChunkIndex);
        // Generate Top
        m_topChunk = GenerateMapChunk(new Vector3(0, m_chunkSizeY + m_initialOffset, 0), m_middleLevelChunkIndex + 1); // top

        float initialWorldOffset = m_initialOffset * (m_chunkWorldSizeY / m_chunkSizeY);
        // Converts the local offset into world units using the ratio of world size to local size.
        // With a negative m_chunkWorldSizeY, a higher chunk index gives a more negative m_scroll.
        // This is the same sign convention Scroll clamps against.
        m_scroll = (m_middleLevelChunkIndex * m_chunkWorldSizeY) - initialWorldOffset;	
    }
    
    protected override void OnDestroy()
    {
        GeneralEvents.SystemBackPressed -= OnBackClicked;
    }
    
    public void OnBackClicked() 
    {
        PlayAudioClip("ButtonNegative");
        m_uiAnimator.PlayAnimation(ANIM_CHALLENGESCREENOUT);
        ScreenManager.Instance.ReplaceScreen(m_startScreen, false);
    }
    
    /// <summary>
    /// NOTE: Map chunk models are defined in a repeating manner.
    /// Since the generator may generate more chunks than the number of map chunk models we have,
    /// the chunk generator will use the map chunk model types in a repeating manner (giving you a repeating map type).
    /// E.g. with 2 map chunks and 4 chunks, the map types would be symmetrical in both types of biomes and 
    /// you will never have 2 consecutive chunks of the same type
    /// </summary>
    /// <param name="position"></param>
    /// <param name="chunkIndex"></param>
    /// <returns></returns>
    private MapChunk GenerateMapChunk(Vector3 position, int chunkIndex)
    {
        int chunkCount = m_levels.Length / LEVELS_PER_CHUNK;
        // Out-of-range indices return null, so the bottom chunk at index 0 and the top chunk at
        // the last index are null. Every user null-checks the top and bottom chunks.
        if (chunkIndex >= 0 && chunkIndex < chunkCount)
        {
            //we calculate the biome
            int biome = Mathf.CeilToInt((float)(chunkIndex+1) / (float)m_chunksPerArea ) - 1;
            //we set the final chunk to use
            chunkIndex = biome % m_mapChunkModels.Length;

            // Instantiate the chunk
            MapChunk chunk = Instantiate(m_mapChunkModels[chunkIndex], m_mapContainer);
            chunk.transform.localPosition = position;

            return chunk;
        }

        return null;
    }

    /// <summary>
    /// Scrolls the world to the desired chunk
    /// </summary>
    /// <param name="chunkIndex"></param>
    public void ScrollToChunk(int chunkIndex, bool animated = true)
    {
        if(animated)
        {
            // Animated scrolling shifts the existing chunks. The non-animated path rebuilds all
            // three chunks around the target instead.
            StartCoroutine( ScrollToChunk( chunkIndex, 0.5f ) );
        }
        else
        {
            // Destroy the 3 chunks
            DestroyChunk(m_topChunk);
            DestroyChunk(m_middleChunk);
            DestroyChunk(m_bottomChunk);

            // The target chunk goes where the animated scroll leaves it, not at the first offset.
            m_initialOffset = 0f;
            // Generate the middle chunk
            GenerateInitialChunks(chunkIndex);
            ConfigureLevels();
        }
    }

    IEnumerator ScrollToChunk( int chunkIndex, float totalTime )
    {
        // Blocks drag input while the coroutine moves the map, so the two scrolls don't fight.
        m_autoScroll = true;
        float yScroll = m_scroll - (chunkIndex * m_chunkWorldSizeY);

        float totalAmountToScroll = -yScroll;
        float timer = 0;
        float lastTime = 0;
        float ammountToScroll = 0;

        while( timer < totalTime )
        {
            // Each frame scrolls the share of the total distance that matches the time elapsed
            // since the previous step. The steps add up so that the full distance is covered once
            // the final remainder is applied.
            ammountToScroll = (totalAmountToScroll) * ( ( timer - lastTime ) / totalTime );
            Scroll( ammountToScroll );
            lastTime = timer;
            timer += Time.deltaTime;
            yield return null;
        }

        // Applies the slice between the last step and totalTime, so the total scrolled equals
        // totalAmountToScroll exactly.
        ammountToScroll = totalAmountToScroll * ( ( totalTime - lastTime ) / totalTime );
        Scroll( ammountToScroll );

        m_autoScroll = false;
    }
    
    private void OnLevelClicked( int level )
    {
        var gameSettings = MonoSingleton<GameSettingsManager>.Instance.GetGameSettings();
        // Lives only block play when the lives feature is enabled.
        bool noLives = gameSettings.livesSettings.enabled && MonoSingleton<LivesManager>.Instance.GetNumLives() == 0;
        if (noLives)
        {
            m_noLivesPopup.SetActive(true);
            Dispatcher.SendEvent("out_of_lives_popup");
        }
        else
        {
            MonoSingleton<LevelManager>.Instance.SetCurrentLevel(level);
            ScreenManager.Instance.ReplaceScreen(m_gameplayScreen, false);
            PlayAudioClip(m_onPressLevelClipName);
        }
    }

    public void OnMouseDown()
    {
        m_lastWorldMousePosition = Camera.main.ScreenToWorldPoint(Input.mousePosition);
    }

    private void TransitionToNextPlayable()
    {
        int currentLevel = LevelManager.Instance.GetCurrentUnlockedLevel();
        int currentChunk = (int)( currentLevel / LEVELS_PER_CHUNK );
        
        ScrollToChunk( currentChunk );
    }
    
    private void ConfigureLevels()
    {
        ConfigureTop();
        ConfigureMiddle();
        ConfigureBottom();

        // m_middleChunk must exist here. The initial level must fall inside a full chunk, or this
        // dereference fails.
        m_backGround.color = m_middleChunk.GetColor();
    }

    private void ConfigureMiddle()
    {
        if( m_middleChunk != null )
        {
            m_middleChunk.Configure( m_levels, m_middleLevelChunkIndex, OnLevelClicked, TransitionToNextPlayable );
        }
    }
    
    private void ConfigureTop()
    {
        if( m_topChunk != null )
        {
            m_topChunk.Configure( m_levels, m_middleLevelChunkIndex+1, OnLevelClicked, TransitionToNextPlayable );
            // Sibling order sets the draw order among the three chunks. This needs to be redone
            // after every chunk rotation.
            m_topChunk.transform.SetAsFirstSibling();
        }
    }

    private void ConfigureBottom()
    {
        if( m_bottomChunk != null )
        {
	        m_bottomChunk.Configure( m_levels, m_middleLevelChunkIndex-1, OnLevelClicked, TransitionToNextPlayable );
            m_bottomChunk.transform.SetAsLastSibling();
        }
    }

    private void DestroyChunk( MapChunk chunk )
    {
        if( chunk != null )
        {
            Destroy( chunk.gameObject );
        }
    }

    private void MoveChunk( float delta, MapChunk chunk )
    {
        if( chunk != null )
        {
            Vector3 pos = chunk.transform.position;
            pos.y += delta;
            chunk.transform.position = pos;
        }
    }

    public void OnDrag()
    {
	    if (!m_autoScroll )
	    {
		    Vector3 newMousePosition = Camera.main.ScreenToWorldPoint(Input.mousePosition);
		    Vector3 diff = newMousePosition - m_lastWorldMousePosition;
		    m_lastWorldMousePosition = newMousePosition;
		
		    // Applies the speed from the previous frame before replacing it. The last drag delta
		    // is kept as momentum for Update and FixedUpdate once the button is released.
		    Scroll( m_scrollSpeed );

		    // set scroll speed based on the drag
		    m_scrollSpeed = diff.y;
		
	    }
    }
    
    public void OnCancelNoLivesPopup()
    {
        m_noLivesPopup.SetActive(false);
        Dispatcher.SendEvent("out_of_lives_popup_dismissed", "time",MonoSingleton<LivesManager>.Instance.GetTimeMillUntilNextLife());
    }

    private void FixedUpdate()
    {
        if( m_scrollSpeed != 0 && m_dragging == false )
        {
            // deccelerate slowly
            m_scrollSpeed = m_scrollSpeed - (m_scrollSpeed / DECCELERATION_RATIO);

            // stop if the speed is too small
            if ( Mathf.Abs(m_scrollSpeed) < STOP_THRESHOLD )
                m_scrollSpeed = 0;
        }
    }

    protected override void Update()
    {
        if ( Input.GetMouseButtonDown(0) )
        {
            OnMouseDown();
            // A new press cancels any remaining momentum.
            m_scrollSpeed = 0;
            m_dragging = true;
        }
        else if (Input.GetMouseButtonUp(0) )
        {
            m_dragging = false;
        }

        if( m_scrollSpeed != 0 && m_dragging == false )
        {
            Scroll( m_scrollSpeed );
        }
    }

    private void Scroll( float delta )
    {
        // Scroll 
        m_scroll += delta;

        if( m_scroll < m_maxScroll )
        {
            // Clamps at the far end and snaps the chunks to fixed local positions, so the layout
            // stays consistent after clamping.
            m_scroll = m_maxScroll;
            //if extra scroll we put the next chunk
            if (s_extraScroll != 0)
            {
                if (m_bottomChunk!= null)
                {
                    m_bottomChunk.transform.localPosition = new Vector3(0, -m_chunkSizeY, 0);
                    MoveChunk(s_extraScroll, m_bottomChunk);
                }
                // This line sets the world position, not the local position, unlike the lines
                // beside it.
                m_middleChunk.transform.position = new Vector3(0, s_extraScroll, 0);
                if (m_topChunk != null)
                {
                    m_topChunk.transform.localPosition = new Vector3(0, m_chunkSizeY, 0);
                    MoveChunk(s_extraScroll, m_topChunk);
                }
            }
            //The last chunk don't have next one, so we adapt the position
            else
            {
                if (m_bottomChunk != null)
                {
                    m_bottomChunk.transform.localPosition = new Vector3(0, -2 * m_chunkSizeY, 0);
                }
                m_middleChunk.transform.localPosition = new Vector3(0, -m_chunkSizeY, 0);
                if (m_topChunk != null)
                {
                    m_topChunk.transform.localPosition = Vector3.zero;
                }
            }
        }
        // Check if we reached the 0-chunk
        else if (m_scroll > 0)
        {
            // m_scroll never goes above 0, the start of the map.
            m_scroll = 0;
            //the first chunk does not have previous one.
            if (m_middleLevelChunkIndex != 0)
            {
                if (m_bottomChunk != null)
                {
                    m_bottomChunk.transform.localPosition = Vector3.zero;
                }
                m_middleChunk.transform.localPosition = new Vector3(0, m_chunkSizeY, 0);
                if (m_topChunk != null)
                {
                    m_topChunk.transform.localPosition = new Vector3(0, 2 * m_chunkSizeY, 0);
                }
            }
            else
            {
                if (m_bottomChunk != null)
                {
                    m_bottomChunk.transform.localPosition = new Vector3(0, -m_chunkSizeY, 0);
                }
                m_middleChunk.transform.localPosition = Vector3.zero;
                if (m_topChunk != null)
                {
                    m_topChunk.transform.localPosition = new Vector3(0, m_chunkSizeY, 0);
                }
            }
        }
        else
        {
            // Move the 3 chunks
            MoveChunk( delta, m_topChunk	);
            MoveChunk( delta, m_middleChunk);
            MoveChunk( delta, m_bottomChunk	);

            // if the top chunk goes over, rotate the 3 chunks and generate a new top chunk
            if( m_topChunk != null && m_topChunk.transform.position.y < 0 )
            {
                m_middleLevelChunkIndex++;
            
                MapChunk chunk = m_topChunk;
                MapChunk mid = m_middleChunk;
                MapChunk bottom = m_bottomChunk;

                DestroyChunk(bottom);

                m_middleChunk = chunk;
                m_bottomChunk = mid;

                Vector3 pos = m_middleChunk.transform.localPosition;
                pos.y = pos.y + m_chunkSizeY;
                m_topChunk = GenerateMapChunk( pos, m_middleLevelChunkIndex+1 );
                ConfigureTop();

                // The background follows the middle chunk's color, and m_middleChunk is never null
                // at this point.
                m_backGround.color = m_middleChunk.GetColor();
            }
            // if the bottom chunk goes over, rotate the 3 chunks and generate a new bottom chunk
            else if( m_bottomChunk != null && m_bottomChunk.transform.position.y > 0 )
            {
                m_middleLevelChunkIndex--;
            
                MapChunk chunk = m_topChunk;
                MapChunk mid = m_middleChunk;
                MapChunk bottom = m_bottomChunk;

                DestroyChunk(chunk);

                m_middleChunk = bottom;
                m_topChunk = mid;

                Vector3 pos = m_middleChunk.transform.localPosition;
                pos.y = pos.y - m_chunkSizeY;
                m_bottomChunk = GenerateMapChunk( pos, m_middleLevelChunkIndex-1 );
                ConfigureBottom();

                m_backGround.color = m_middleChunk.GetColor();
            }
        }
    }
}
