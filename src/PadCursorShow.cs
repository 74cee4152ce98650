/*
 * Late each frame, re-shows a hidden cursor while the pad bridge drives and no hider is active.
 */
using BepInEx.Bootstrap;
using UnityEngine;

namespace CookingQTE;

[DefaultExecutionOrder(9000)]
internal class PadCursorShow : MonoBehaviour
{
    private void LateUpdate()
    {
        if (PadBridge.Driving && CursorHider.Hiding == 0 && !Cursor.visible)
            Cursor.visible = true;
    }
}
