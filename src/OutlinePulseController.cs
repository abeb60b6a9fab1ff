/*
 * Makes a sprite outline blink through the colours of all registered pulses, one slot each, in
 * unscaled time. With no pulses the outline is hidden. With a single pulse, the cycle alternates
 * that colour with a transparent half.
 */
using System.Collections.Generic;
using UnityEngine;

public class OutlinePulseController : MonoBehaviour
{
    [SerializeField] private SpriteRenderer _renderer;
    [Tooltip("How many full cycles per second")]
    [SerializeField] private float speed = 1f;
    private readonly List<(string Id, Color Color)> _pulses = new();

    private float _timer;

    private void Update()
    {
        if (_pulses.Count == 0)
        {
            _renderer.material.SetFloat("_OutlineSize", 0);
            return;
        }

        _renderer.material.SetFloat("_OutlineSize", 1);

        // Unscaled time keeps the pulse running while Time.timeScale is 0. At speed 1 one full
        // cycle takes one second.
        _timer += Time.unscaledDeltaTime * speed;
        if (_timer >= 1)
        {
            // Keeps only the fractional part, so a timer of 1.3 becomes 0.3.
            _timer -= Mathf.Floor(_timer);
        }

        const int zeroLullSteps = 2;
        // With one pulse there are two slots and slot 1 is transparent, giving a blink. With three
        // pulses and a timer of 0.7, floor(2.1) gives slot 2, the third colour.
        var totalSlots = _pulses.Count == 1 ? zeroLullSteps : _pulses.Count;
        var slot = Mathf.FloorToInt(_timer * totalSlots) % totalSlots;

        Color color;

        if (_pulses.Count == 1 && slot == 1)
        {
            color = new Color(0, 0, 0, 0);
        }
        else
        {
            color = _pulses[slot].Color;
        }

        _renderer.material.SetColor("_OutlineColor", color);
    }
    
    public void AddPulse(string id, Color color)
    {
        // An existing id has its colour replaced in place, so it keeps its position in the cycle.
        // A new id is appended.
        for (var i = 0; i < _pulses.Count; i++)
        {
            if (_pulses[i].Id == id)
            {
                _pulses[i] = (id, color);
                return;
            }
        }
        _pulses.Add((id, color));
    }

    public void RemovePulse(string id)
    {
        _pulses.RemoveAll(p => p.Id == id);
    }

    public void ClearPulses()
    {
        _pulses.Clear();
    }
}
