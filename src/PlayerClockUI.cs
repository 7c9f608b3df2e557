/*
 * Counts down a player's remaining time in milliseconds, shows it as hours, minutes and seconds,
 * and warns when less than 30 seconds remain. UpdateClockAndStart sets the value and shows the
 * clock. Update then subtracts each frame's time unless paused, and at zero it clamps the value
 * and pauses. Show clears both the pause and the one-time warning sound. UpdateClockAndStart
 * clears neither, so a paused clock stays paused until Show or UnPause runs.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class PlayerClockUI : MonoBehaviour
{
    [SerializeField] Color normalColor;
    [SerializeField] Color hurryUpColor;

    [SerializeField] AudioClip hurryUpSfx;

    bool hurryUpSfxPlayed;

    private Text clockLabel;

    // Value in miliseconds
    float clockValueMiliSec = 900;

    bool paused = false;

    public void Show()
    {
        this.clockLabel = this.GetComponentInChildren<Text>(true);
        this.gameObject.SetActive(true);

        this.paused = false;
        this.hurryUpSfxPlayed = false;
    }

    public void Hide()
    {
        this.clockLabel = this.GetComponentInChildren<Text>(true);
        this.gameObject.SetActive(false);
    }

    public void UpdateClockAndStart(long newClock)
    {
        if (this.clockLabel == null)
        {
            this.clockLabel = this.GetComponentInChildren<Text>(true);
        }

        this.gameObject.SetActive(true);

        this.clockValueMiliSec = newClock;
        DisplayClock();
    }

    public void Pause()
    {
        paused = true;
    }

    public void UnPause()
    {
        paused = false;
    }

    private void Update()
    {
        if (isActiveAndEnabled)
        {
            // The label stays null until Show, Hide or UpdateClockAndStart looks it up, so the
            // countdown cannot run before one of them is called.
            if (this.clockLabel != null)
            {
                if (!this.paused)
                {
                    // deltaTime is in seconds. At 60 frames per second, about 16.7 ms is
                    // subtracted each frame.
                    this.clockValueMiliSec -= Time.deltaTime * 1000;
                    if (this.clockValueMiliSec < 0)
                    {
                        this.clockValueMiliSec = 0;
                        this.paused = true;  // Emergency measure
                    }
                    DisplayClock();
                }
            }
        }
    }    

    private void DisplayClock()
    {
        var timeSpan = TimeSpan.FromMilliseconds(this.clockValueMiliSec);
        // Only the hours, minutes and seconds components are shown, and partial seconds are
        // truncated. For example, 95,500 ms shows 00:01:35.
        this.clockLabel.text = string.Format("{0:00}:{1:00}:{2:00}", timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds);

        // Switch to the hurry-up color when less than 30 seconds remain
        bool hurryUp = timeSpan.TotalSeconds < 30;
        clockLabel.color = hurryUp ? hurryUpColor : normalColor;

        // The sound plays once per Show, because only Show clears the flag.
        if (!hurryUpSfxPlayed && hurryUp)
        {
            AudioManager.instance.PlaySingleWithFadeOut(hurryUpSfx, 3, 1, 0.85f);
            hurryUpSfxPlayed = true;
        }
    }
}
