/*
 * Loads the protogen asset bundle that sits beside the plugin assembly and checks its version
 * text. It then caches the bundle's prefabs, fur mask textures, default textures, and face
 * materials and images in static fields that other code reads. Init must run before anything uses
 * those fields. On a version mismatch it returns false and leaves every asset field except
 * assetbundle unset. After loading, the bundle's materials are moved onto shaders that are looked
 * up by name at runtime.
 */
using System;
using System.IO;
using System.Reflection;

using UnityEngine;

namespace CompanyIssuedProtogen.Protogen;

internal static class ProtogenPrefabs
{
    /// <summary>
    /// File name of the bundle, resolved against the directory of the executing plugin assembly
    /// rather than against the working directory.
    /// </summary>
    private const String ASSETBUNDLE = "companyprotogen";
    /// <summary>
    /// Path of a text asset inside the bundle; its text must equal VERSION exactly, or Init refuses
    /// the bundle.
    /// </summary>
    private const String VERSIONFILE = "Assets/Protogen/version.txt";
    private const String VERSION = "RELEASE_1";

    /// <summary>
    /// Asset paths inside the bundle. A path must match the bundle's asset name, otherwise
    /// LoadAsset returns null and the matching field stays null.
    /// </summary>
    private const String BODY_SUIT = "Assets/Protogen/FurPatterns/Body/Suit.png";
    private const String BODY_PAWS_DETAIL = "Assets/Protogen/FurPatterns/Body/PawDetail.png";
    private const String BODY_PAWS = "Assets/Protogen/FurPatterns/Body/Paws.png";
    private const String BODY_REGAL = "Assets/Protogen/FurPatterns/Body/Regal.png";
    private const String BODY_SHADE = "Assets/Protogen/FurPatterns/Body/Shade.png";
    private const String BODY_SPOTTY = "Assets/Protogen/FurPatterns/Body/Spotty.png";
    private const String BODY_STRIPED = "Assets/Protogen/FurPatterns/Body/Striped.png";

    private const String EARS_INNER = "Assets/Protogen/FurPatterns/Ears/Inner.png";
    private const String EARS_STRIPED = "Assets/Protogen/FurPatterns/Ears/Striped.png";
    private const String EARS_TIPPED = "Assets/Protogen/FurPatterns/Ears/Tipped.png";

    private const String TAIL_REGAL = "Assets/Protogen/FurPatterns/Tail/Regal.png";
    private const String TAIL_SHAPES = "Assets/Protogen/FurPatterns/Tail/Shapes.png";
    private const String TAIL_SPOTTY = "Assets/Protogen/FurPatterns/Tail/Spotty.png";
    private const String TAIL_STRIPED = "Assets/Protogen/FurPatterns/Tail/Striped.png";

    private const String PREFAB_PROTO = "Assets/Protogen/Prefabs/ProtoPrefab.prefab";
    private const String PREFAB_EARS = "Assets/Protogen/Prefabs/ProtoEarsPrefab.prefab";
    private const String PREFAB_TAIL = "Assets/Protogen/Prefabs/ProtoTailLongPrefab.prefab";
    private const String PREFAB_TANK = "Assets/Protogen/Prefabs/ProtoTankPrefab.prefab";

    private const String TEXTURES_ICON = "Assets/Protogen/Textures/defaulticon.png";
    private const String TEXTURES_BODY = "Assets/Protogen/Textures/BodyTex.png";
    private const String TEXTURES_EARS = "Assets/Protogen/Textures/EarsTex.png";
    private const String TEXTURES_TAIL = "Assets/Protogen/Textures/TailTex.png";

    private const String FACES_MAT_UNLIT = "Assets/Protogen/Faces/ProtoUnLitScreenMat.mat";
    private const String FACES_MAT_LIT = "Assets/Protogen/Faces/ProtoScreenMat.mat";

    private const String FACES_NONE = "Assets/Protogen/Faces/ScreenPlaceholder.png";
    private const String FACES_DEFAULT = "Assets/Protogen/Faces/DefaultFace.png";
    private const String FACES_DANCE = "Assets/Protogen/Faces/DanceFace.png";
    private const String FACES_POINT = "Assets/Protogen/Faces/PointFace.png";
    private const String FACES_PARANOID = "Assets/Protogen/Faces/ParanoidFace.png";
    private const String FACES_CRASH = "Assets/Protogen/Faces/CrashFace.png";

    /// <summary>
    /// Set by Init; every other static field is filled from it.
    /// </summary>
    public static AssetBundle assetbundle;

    public static GameObject prefab_body;
    public static GameObject prefab_ears;
    public static GameObject prefab_tail;
    public static GameObject prefab_tank;

    /// <summary>
    /// Fur pattern masks that ProtogenTextures blends pixel by pixel at the same index as the
    /// texture it builds, so each must cover its target size: 1024×1024 for the body, 512×512 for
    /// the ears and tail.
    /// </summary>
    public static Texture2D fur_body_suit;
    public static Texture2D fur_body_paws_detail;
    public static Texture2D fur_body_paws;
    public static Texture2D fur_body_regal;
    public static Texture2D fur_body_shade;
    public static Texture2D fur_body_spotty;
    public static Texture2D fur_body_striped;

    public static Texture2D fur_ears_inner;
    public static Texture2D fur_ears_striped;
    public static Texture2D fur_ears_tipped;

    public static Texture2D fur_tail_regal;
    public static Texture2D fur_tail_shapes;
    public static Texture2D fur_tail_spotty;
    public static Texture2D fur_tail_striped;

    /// <summary>
    /// Base textures; ProtogenUtil.GetPlayerIcon copies icon_default when no Steam avatar is
    /// available.
    /// </summary>
    public static Texture2D icon_default;
    public static Texture2D body_default;
    public static Texture2D ears_default;
    public static Texture2D tail_default;

    public static Material face_unlit;
    public static Material face_lit;

    public static Texture2D face_none;
    public static Texture2D face_default;
    public static Texture2D face_dance;
    public static Texture2D face_point;
    public static Texture2D face_paranoid;
    public static Texture2D face_crash;

    /// <summary>
    /// Returns false only on a version mismatch. An individual asset that is missing still leaves
    /// the result true, with that field null.
    /// </summary>
    public static Boolean Init()
    {
        assetbundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), ASSETBUNDLE));
        // The comparison is an exact string match, so a trailing newline or space in the bundled
        // text also counts as a mismatch.
        if (assetbundle.LoadAsset<TextAsset>(VERSIONFILE).text != VERSION)
        {
            Plugin.Logger.LogError("Assetbundle is outdated/incompatible!");
            return false;
        }

        prefab_body = assetbundle.LoadAsset<GameObject>(PREFAB_PROTO);
        prefab_ears = assetbundle.LoadAsset<GameObject>(PREFAB_EARS);
        prefab_tail = assetbundle.LoadAsset<GameObject>(PREFAB_TAIL);
        prefab_tank = assetbundle.LoadAsset<GameObject>(PREFAB_TANK);

        fur_body_suit = assetbundle.LoadAsset<Texture2D>(BODY_SUIT);
        fur_body_paws_detail = assetbundle.LoadAsset<Texture2D>(BODY_PAWS_DETAIL);
        fur_body_paws = assetbundle.LoadAsset<Texture2D>(BODY_PAWS);
        fur_body_regal = assetbundle.LoadAsset<Texture2D>(BODY_REGAL);
        fur_body_shade = assetbundle.LoadAsset<Texture2D>(BODY_SHADE);
        fur_body_spotty = assetbundle.LoadAsset<Texture2D>(BODY_SPOTTY);
        fur_body_striped = assetbundle.LoadAsset<Texture2D>(BODY_STRIPED);

        fur_ears_inner = assetbundle.LoadAsset<Texture2D>(EARS_INNER);
        fur_ears_striped = assetbundle.LoadAsset<Texture2D>(EARS_STRIPED);
        fur_ears_tipped = assetbundle.LoadAsset<Texture2D>(EARS_TIPPED);

        fur_tail_regal = assetbundle.LoadAsset<Texture2D>(TAIL_REGAL);
        fur_tail_shapes = assetbundle.LoadAsset<Texture2D>(TAIL_SHAPES);
        fur_tail_spotty = assetbundle.LoadAsset<Texture2D>(TAIL_SPOTTY);
        fur_tail_striped = assetbundle.LoadAsset<Texture2D>(TAIL_STRIPED);

        icon_default = assetbundle.LoadAsset<Texture2D>(TEXTURES_ICON);
        body_default = assetbundle.LoadAsset<Texture2D>(TEXTURES_BODY);
        ears_default = assetbundle.LoadAsset<Texture2D>(TEXTURES_EARS);
        tail_default = assetbundle.LoadAsset<Texture2D>(TEXTURES_TAIL);

        face_unlit = assetbundle.LoadAsset<Material>(FACES_MAT_UNLIT);
        face_lit = assetbundle.LoadAsset<Material>(FACES_MAT_LIT);

        face_none = assetbundle.LoadAsset<Texture2D>(FACES_NONE);
        face_default = assetbundle.LoadAsset<Texture2D>(FACES_DEFAULT);
        face_dance = assetbundle.LoadAsset<Texture2D>(FACES_DANCE);
        face_point = assetbundle.LoadAsset<Texture2D>(FACES_POINT);
        face_paranoid = assetbundle.LoadAsset<Texture2D>(FACES_PARANOID);
        face_crash = assetbundle.LoadAsset<Texture2D>(FACES_CRASH);

        // Must come after the loads above, since it reads the prefab fields and the face material
        // fields.
        RetargetBundleShaders();

        return true;
    }

    /// <summary>
    /// Points every bundle material at the game's HDRP/Lit shader, and the unlit screen material at
    /// HDRP/Unlit, so the materials render with the shaders from the running game.
    /// </summary>
    private static void RetargetBundleShaders()
    {
        var lit = Shader.Find("HDRP/Lit");
        // Unity's implicit bool check: when no HDRP/Lit shader is found, every material is left
        // exactly as loaded.
        if (!lit)
        {
            Plugin.Logger.LogWarning("HDRP/Lit was not found. Protogen materials may not render on this game version.");
            return;
        }

        RetargetRenderers(prefab_body, lit);
        RetargetRenderers(prefab_ears, lit);
        RetargetRenderers(prefab_tail, lit);
        RetargetRenderers(prefab_tank, lit);
        // If HDRP/Unlit is not found, Shader.Find gives null and RetargetMaterial leaves the unlit
        // face material unchanged, while the prefabs and the lit face still switch to Lit.
        RetargetMaterial(face_unlit, Shader.Find("HDRP/Unlit"));
        RetargetMaterial(face_lit, lit);
    }

    private static void RetargetRenderers(GameObject prefab, Shader shader)
    {
        if (!prefab)
            return;

        // Passing true includes inactive children, so renderers on disabled parts of the prefab
        // are retargeted too.
        var renderers = prefab.GetComponentsInChildren<Renderer>(true);
        foreach (var renderer in renderers)
        {
            // sharedMaterials are the material assets themselves, so the change reaches every
            // instance spawned from these prefabs without making per-renderer copies.
            foreach (var material in renderer.sharedMaterials)
                RetargetMaterial(material, shader);
        }
    }

    private static void RetargetMaterial(Material material, Shader shader)
    {
        // Skips null entries such as empty material slots, a missing shader, and materials already
        // on the target shader, so running it twice on the same material changes nothing more.
        if (!material || !shader || material.shader == shader)
            return;

        material.shader = shader;
    }
}
