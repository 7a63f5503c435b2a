/// <summary>
/// Events of a game in play: turns, tens, score, saves and undo, bombs and the end of the game.
/// </summary>
public class GameplayEvents
{
    /// <summary>
    /// Every event below is static, so a subscriber stays referenced until it removes its handler;
    /// GridPiece, for one, adds its TurnComplete handler in Awake and removes it in OnDestroy.
    /// </summary>
    public delegate void BasicEvent();
    public delegate void IntEvent(int value);
    public delegate void StringEvent(string value);
    public delegate void GameOverEvent(bool triggerUI, ScoreBar.GameoverLocation location);

    public static event BasicEvent TurnStarted;

    public static void SendTurnStartEvent()
    {
        // Raising an event that has no handlers would throw a NullReferenceException, so each Send
        // method checks for null first; the handlers then run synchronously, in the order they
        // were added.
        if (TurnStarted != null)
        {
            TurnStarted();
        }
    }

    /// <summary>
    /// GridPiece handles this by clearing its set-this-turn flag, so WasDiceSetThisTurn turns false
    /// for every cell still subscribed.
    /// </summary>
    public static event BasicEvent TurnComplete;

    public static void SendTurnCompleteEvent()
    {
        if (TurnComplete != null)
        {
            TurnComplete();
        }
    }

    public static event BasicEvent GridHasChanged;

    public static void SendGridHasChangedEvent()
    {
        if (GridHasChanged != null)
        {
            GridHasChanged();
        }
    }

    public static event BasicEvent TenMade;

    public static void SendTenMadeEvent()
    {
        if (TenMade != null)
        {
            TenMade();
        }
    }

    public static event IntEvent AddToScore;

    /// <summary>
    /// The score is passed on as given, with no check for zero or negative amounts.
    /// </summary>
    public static void SendAddToScoreEvent(int score)
    {
        if (AddToScore != null)
        {
            AddToScore(score);
        }
    }

    public static event IntEvent Save;

    public static void SendSaveEvent(int undoLevel)
    {
        if (Save != null)
        {
            Save(undoLevel);
        }
    }

    public static event IntEvent Undo;

    public static void SendUndoEvent(int undoLevel)
    {
        if (Undo != null)
        {
            Undo(undoLevel);
        }
    }

    public static event BasicEvent Restart;

    public static void SendRestartEvent()
    {
        if (Restart != null)
        {
            Restart();
        }
    }

    public static event BasicEvent NoMovesLeft;

    public static void SendNoMovesLeftEvent()
    {
        if (NoMovesLeft != null)
        {
            NoMovesLeft();
        }
    }

    public static event BasicEvent ActivateBomb;

    public static void SendActivateBombEvent()
    {
        if (ActivateBomb != null)
        {
            ActivateBomb();
        }
    }

    public static event GameOverEvent GameOver;

    public static void SendGameOverEvent(bool triggerUI, ScoreBar.GameoverLocation location)
    {
        if (GameOver != null)
        {
            GameOver(triggerUI, location);
        }
    }

    /// <summary>
    /// A grid cell with a special block was tapped; the value is the block's effect name.
    /// </summary>
    public static event StringEvent EffectPressed;

    /// <summary>
    /// GridPiece.OnPressed calls this only for a cell that has an effect, passing the result of
    /// that effect's GetEffectName.
    /// </summary>
    public static void SendEffectPressedEvent(string effect)
    {
        if (EffectPressed != null)
        {
            EffectPressed(effect);
        }
    }
}
