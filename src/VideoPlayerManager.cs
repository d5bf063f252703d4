/*
 * Toggles every VideoPlayer found in the scene between paused and playing when a 'p' key trigger
 * arrives through the KeyInputAction inside the AggregateAction.
 */
using QuareRix.Base.Scripts.Common;
using QuareRix.Base.Scripts.Common.Action;
using UnityEngine;

public class VideoPlayerManager : AMonoBehaviourAction
{
    AggregateAction m_action = new AggregateAction(new KeyInputAction());
    protected override AAction Action { get { return m_action; } }

    /// <summary>
    /// One shared flag, starting true so the first press pauses; every player is set to the same
    /// state whatever its own state was.
    /// </summary>
    bool m_isPlaying = true;

    void OnEnable()
    {
        m_action.GetAction<KeyInputAction>().OnKeyInput += OnKeyInput;
    }

    void OnDisable()
    {
        m_action.GetAction<KeyInputAction>().OnKeyInput -= OnKeyInput;
    }

    void OnKeyInput(char _key, KeyCode _keyCode)
    {
        if (_key == 'p')
        {
            var lArrayOfVideoPlayers = GameObject.FindObjectsOfType<UnityEngine.Video.VideoPlayer>();
            foreach (var lVideoPlayer in lArrayOfVideoPlayers)
            {
                if (m_isPlaying)
                {
                    lVideoPlayer.Pause();
                }
                else
                {
                    lVideoPlayer.Play();
                }
            }

            m_isPlaying = !m_isPlaying;
        }
    }
}
