using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plays <see cref="SpriteAnimationClip"/>s on the SpriteRenderer of this object: each clip indexes
/// frames of the sheet handed to <see cref="Initialize"/>. A looping clip runs until another plays;
/// a one-shot clip stops on its last frame.
/// </summary>
[RequireComponent(typeof(SpriteRenderer))]
public class SpriteAnimator : MonoBehaviour
{
    /// <summary>Scales every clip's frame rate, e.g. for the game's animation speed option.</summary>
    public float speedMultiplier = 1f;

    private SpriteRenderer spriteRenderer;
    private Sprite[] sheet = new Sprite[0];
    private readonly Dictionary<string, SpriteAnimationClip> clips = new Dictionary<string, SpriteAnimationClip>();
    private SpriteAnimationClip current;
    private float clipSpeed = 1f;
    private float frameTime;
    private int frameIndex;

    public string CurrentClipName => current?.name;
    public bool IsPlaying { get; private set; }

    private SpriteRenderer Renderer => spriteRenderer != null ? spriteRenderer : spriteRenderer = GetComponent<SpriteRenderer>();

    public void Initialize(Sprite[] sprites, List<SpriteAnimationClip> animationClips)
    {
        sheet = sprites ?? new Sprite[0];
        clips.Clear();
        foreach (SpriteAnimationClip clip in animationClips)
        {
            if (clip != null && !string.IsNullOrEmpty(clip.name)) clips[clip.name] = clip;
        }
        // A clip that was playing carries on over the new sheet.
        if (current != null && clips.TryGetValue(current.name, out SpriteAnimationClip same)) Play(same.name, clipSpeed);
        else Stop();
    }

    public SpriteAnimationClip GetClip(string clipName)
    {
        return !string.IsNullOrEmpty(clipName) && clips.TryGetValue(clipName, out SpriteAnimationClip clip) ? clip : null;
    }

    public Sprite GetFirstFrameOf(string clipName)
    {
        SpriteAnimationClip clip = GetClip(clipName);
        return clip != null && clip.frames.Count > 0 ? FrameSprite(clip.frames[0]) : null;
    }

    /// <summary>Starts the clip from its first frame; false when there is no such clip.</summary>
    public bool Play(string clipName, float speed = 1f)
    {
        SpriteAnimationClip clip = GetClip(clipName);
        if (clip == null || clip.frames.Count == 0) return false;
        current = clip;
        clipSpeed = speed;
        frameIndex = 0;
        frameTime = 0f;
        IsPlaying = true;
        ShowFrame();
        return true;
    }

    public void Stop()
    {
        IsPlaying = false;
    }

    private void Update()
    {
        if (!IsPlaying || current == null) return;
        float rate = current.frameRate * clipSpeed * speedMultiplier;
        if (rate <= 0f) return;
        frameTime += Time.deltaTime;
        float perFrame = 1f / rate;
        while (frameTime >= perFrame && IsPlaying)
        {
            frameTime -= perFrame;
            if (frameIndex + 1 < current.frames.Count) frameIndex++;
            else if (current.loop) frameIndex = 0;
            else IsPlaying = false;
            ShowFrame();
        }
    }

    private void ShowFrame()
    {
        Sprite sprite = FrameSprite(current.frames[frameIndex]);
        if (sprite != null) Renderer.sprite = sprite;
    }

    private Sprite FrameSprite(int frame) => frame >= 0 && frame < sheet.Length ? sheet[frame] : null;
}
