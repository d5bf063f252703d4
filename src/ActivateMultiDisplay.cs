/*
 * Decides at startup which physical displays to switch on and which camera renders to each one.
 * The environment variables DISPLAY_0, DISPLAY_1 and so on each name a camera from m_cameras.
 * Awake maps display indices to the matched cameras. If nothing matched, it activates every
 * display. Otherwise it activates only the mapped displays and points each camera at its own. When
 * the main display gets no camera, SetActiveWindowTransparent strips the window frame and makes
 * the window layered, click-through and fully transparent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;

public class ActivateMultiDisplay : MonoBehaviour
{
    [DllImport("user32.dll", EntryPoint = "SetWindowLongA")] static extern int SetWindowLong(int hwnd, int nIndex, int dwNewLong);
    [DllImport("user32.dll", EntryPoint = "ShowWindowAsync")] static extern bool ShowWindowAsync(int hWnd, int nCmdShow);
    [DllImport("user32.dll", EntryPoint = "SetLayeredWindowAttributes")] static extern int SetLayeredWindowAttributes(int hwnd, int crKey, byte bAlpha, int dwFlags);
    [DllImport("user32.dll", EntryPoint = "GetActiveWindow")] static extern int GetActiveWindow();
    [DllImport("user32.dll", EntryPoint = "GetWindowLong")] static extern int GetWindowLong(int hwnd, int nIndex);
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")] static extern int SetWindowPos(int hwnd, int hwndInsertAfter, int x, int y, int cx, int cy, int uFlags);

    private const string k_displayEnvVar = "DISPLAY_{0}";

    /// <summary>
    /// Candidate cameras, matched by object name against the variable values; a null or empty list
    /// skips the lookup, so every display is activated.
    /// </summary>
    public List<Camera> m_cameras;

    void Awake()
    {
        Dictionary<int, Camera> lTargetDisplayCameraById = new Dictionary<int, Camera>();
        Display[] lDisplays = Display.displays;
        if (m_cameras != null && m_cameras.Count > 0)
        {
            for (int i = 0; i <lDisplays.Length; i++)
            {
                string lCameraName = System.Environment.GetEnvironmentVariable(string.Format(k_displayEnvVar, i));
                Debug.LogFormat("{0}={1}", string.Format(k_displayEnvVar, i), lCameraName);
                if (!string.IsNullOrEmpty(lCameraName))
                {
                    Camera lCameraWithTargetDisplayId = m_cameras.FirstOrDefault(c => c.name == lCameraName);
                    if (lCameraWithTargetDisplayId != null)
                    {
                        lTargetDisplayCameraById[i] = lCameraWithTargetDisplayId;
                    }
                }
            }
        }

        // An empty map covers both "no cameras listed" and "no variable names a listed camera",
        // e.g. DISPLAY_1=Side with no camera called Side ends up activating everything.
        if (lTargetDisplayCameraById.Count == 0)
        {
            Debug.Log("Activate all displays");
            for (int i = 0; i < lDisplays.Length; i++)
            {
                lDisplays[i].Activate();
            }
        }
        else
        {
            for (int i = 0; i < lDisplays.Length; i++)
            {
                if (lTargetDisplayCameraById.TryGetValue(i, out Camera c))
                {
                    Debug.LogFormat("Activate Display[{0}]", i);
                    // A camera named by several variables is assigned once per index, so it ends
                    // on the highest one: DISPLAY_0 and DISPLAY_2 both naming X leave X on display
                    // 2, while both displays are activated.
                    c.targetDisplay = i;
                    lDisplays[i].Activate();
                }
                else if (lDisplays[i] == Display.main)
                {
                    // Unmapped displays other than the main one are simply left inactive; the main
                    // one is not activated here, so its window is hidden by transparency instead.
                    Debug.LogFormat("Display[{0}] is main and disabled", i);
                    SetActiveWindowTransparent(0);
                }
            }
        }
    }

    void Update()
    {
    }

    /// <summary>
    /// Acts on the handle from GetActiveWindow, so it affects whichever window is active for the
    /// calling thread when Awake runs; the default alpha 0 makes it invisible.
    /// </summary>
    void SetActiveWindowTransparent(byte _alpha = 0)
    {
        int hwnd = GetActiveWindow();

        int width = Screen.width;
        int height = Screen.height;

        //remove window border styles
        int windowStyle = GetWindowLong(hwnd, -16/*GWL_STYLE*/);
        int WS_CAPTION = 0x00C00000;
        int WS_HSCROLL = 0x00100000;
        int WS_VSCROLL = 0x00200000;
        int WS_SYSMENU = 0x00080000;
        windowStyle &= ~(WS_CAPTION | WS_HSCROLL | WS_VSCROLL | WS_SYSMENU);

        windowStyle |= 0x01000000/*WS_MAXIMIZE*/;

        SetWindowLong(hwnd, -16/*GWL_STYLE*/, windowStyle);

        //make window layered and click-through
        int GWL_EXSTYLE = -20;
        int WS_EX_LAYERED = 0x00080000;
        int WS_EX_TRANSPARENT = 0x00000020;
        // Writes exactly these two flags, replacing the window's previous extended style instead
        // of adding to it; layered is needed for the alpha set next, and transparent lets mouse
        // input pass through.
        SetWindowLong(hwnd, GWL_EXSTYLE, WS_EX_LAYERED | WS_EX_TRANSPARENT);

        //make window transparent
        SetLayeredWindowAttributes(hwnd, 0, _alpha, 0x00000002);

        //set screen position and size
        SetWindowPos(hwnd, 0, 0, 0, width, height, 0x0040 | 0x0020);

        //show window
        ShowWindowAsync(hwnd, 3);
    }
}
