// Stand-in for the game's gear and rig types (IUpgradable, IGear, Character, Gun, ThirdPersonRig) and its menu
// previews (GearDetailsWindow, MenuRig): plain replacements so the plug-in's scans and preview hooks run outside the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

public interface IUpgradable
{
    Object Info { get; }
}

public interface IGear : IUpgradable
{
}

public class Character : MonoBehaviour, IUpgradable
{
    // stand-in only: the setter.
    public Object Info { get; set; }
}

public class Gun : NetworkBehaviour, IGear
{
    // stand-in only: the setter.
    public Object Info { get; set; }
    public Pigeon.Movement.Player Player;
    public List<SkinInstance> ActiveSkins = new List<SkinInstance>();
    public Renderer[] SkinRenderers;

    // stand-in only: a copy of every skin array this RPC was called with.
    public readonly List<SkinInstance[]> ReceivedSkins = new List<SkinInstance[]>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncSkins_Rpc(NativeArray<SkinInstance> skins) => ReceivedSkins.Add(skins.ToArray());
}

public class ThirdPersonRig : MonoBehaviour
{
    public Renderer[] SkinRenderers;
    public Renderer LightRenderer;
    public int LightRendererIndex;
}

public class GearDetailsWindow : MonoBehaviour
{
    public IUpgradable UpgradablePrefab;

    // stand-in only: the property block the preview draws with (null = none), e.g. somebody else's block.
    public MaterialPropertyBlock PreviewProps;

    // Draws the prefab's preview.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var prefab = UpgradablePrefab as Component;
        if (prefab != null) GamePreview.Draw(prefab, PreviewProps);
    }
}

public class MenuRig : MonoBehaviour
{
    public Renderer SecondaryRenderer;

    // stand-in only: the property block the hat preview draws with (null = none).
    public MaterialPropertyBlock PreviewProps;

    // Draws the hat preview.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate() => GamePreview.Draw(this, PreviewProps);
}

// Draws every shared material of every renderer under root with Graphics.RenderMesh.
internal static class GamePreview
{
    private static readonly List<Renderer> renderers = new List<Renderer>();
    private static readonly List<Material> materials = new List<Material>();

    internal static void Draw(Component root, MaterialPropertyBlock props)
    {
        renderers.Clear();
        root.GetComponentsInChildren(true, renderers);
        foreach (Renderer r in renderers.ToArray())
        {
            if (r == null) continue;
            materials.Clear();
            r.GetSharedMaterials(materials);
            foreach (Material m in materials.ToArray())
            {
                var rp = new RenderParams(m) { matProps = props };
                Graphics.RenderMesh(rp, null, 0, Matrix4x4.identity);
            }
        }
    }
}
