namespace Common;

/// <summary>
/// Steps one player's sprite frames. Frame 0 is the idle pose, the last frame the firing pose and
/// the frames between them the walk cycle, which also plays (backwards for a left turn) while
/// turning. The frame index is shared with the other players through GameState.
/// </summary>
public class SpriteAnimationController
{
    /// <summary>Time each walk frame is shown.</summary>
    private const long FrameDurationMs = 100;

    private readonly List<string> _framePaths;
    private readonly Dictionary<int, Bitmap> _loaded = new();
    private long _lastStepMs;

    public int CurrentFrameIndex { get; private set; }

    /// <summary>True while the player stands still and the idle pose is held.</summary>
    public bool IsIdlePoseLocked { get; private set; }

    /// <param name="framePaths">The character's sprite files in frame order, e.g. PlayerAvatarManager.GetAvatarSpritesForPlayer.</param>
    public SpriteAnimationController(List<string> framePaths)
    {
        _framePaths = framePaths;
    }

    public void UpdateAnimation(bool isMoving, string direction, bool isRotating, bool rotateLeft, bool isFiring)
    {
        int walkFrames = Math.Max(0, _framePaths.Count - 2);
        IsIdlePoseLocked = !isMoving && !isRotating && !isFiring;

        if (isFiring)
        {
            CurrentFrameIndex = Math.Max(0, _framePaths.Count - 1);
        }
        else if ((isMoving || isRotating) && walkFrames > 0)
        {
            long now = GameEngineBase.Now;
            bool inCycle = CurrentFrameIndex >= 1 && CurrentFrameIndex <= walkFrames;
            if (!inCycle)
            {
                CurrentFrameIndex = 1;
                _lastStepMs = now;
            }
            else if (now - _lastStepMs >= FrameDurationMs)
            {
                // Steps through 1..walkFrames and wraps; a left turn runs the cycle backwards.
                int step = isRotating && rotateLeft ? walkFrames - 1 : 1;
                CurrentFrameIndex = (CurrentFrameIndex - 1 + step) % walkFrames + 1;
                _lastStepMs = now;
            }
        }
        else
        {
            CurrentFrameIndex = 0;
        }
    }

    /// <summary>The bitmap of the current frame, loaded on first use; null when the character has no frames.</summary>
    public Bitmap? GetCurrentFrame()
    {
        if (CurrentFrameIndex >= _framePaths.Count)
            return null;
        if (!_loaded.TryGetValue(CurrentFrameIndex, out var frame))
            _loaded[CurrentFrameIndex] = frame = new Bitmap(_framePaths[CurrentFrameIndex]);
        return frame;
    }
}
