// Stand-in for Unity's uGUI raycasting (UnityEngine.EventSystems.EventSystem, PointerEventData, RaycastResult,
// UnityEngine.UI.GraphicRaycaster): plain replacements so the plug-in's raycast-blocking Harmony hooks have
// something real to patch. A GraphicRaycaster here reports its own GameObject as the UI under the pointer.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        // Patched by the plug-in (found by name: public instance, 2 parameters).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (UI.GraphicRaycaster raycaster in Object.FindObjectsOfType<UI.GraphicRaycaster>())
                if (raycaster.enabled) raycaster.Raycast(eventData, raycastResults);
        }
    }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }

        public Vector2 position { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    public class GraphicRaycaster : MonoBehaviour
    {
        // Patched by the plug-in (found by name: the only public instance Raycast with 2 parameters).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            resultAppendList.Add(new RaycastResult { gameObject = gameObject });
        }
    }
}
