/*
 * Harmony postfix on a handler's LateUpdate that reads the handler's player and renderer fields by
 * reflection and re-layers the body, ears, tail and tank renderers after each update. When the
 * handler is attached to the local, living player and its body renderer is disabled, those
 * renderers stay on the player model's layer as shadow-only and are re-enabled. Otherwise they
 * move to a layer the local gameplay camera draws and cast normal shadows. The arms renderer has
 * shadows turned off on each call.
 */
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace UpdatedprotogenCommand;

[HarmonyPatch]
internal static class VisibilityFix
{
	/// <summary>
	/// Static, so the info message is written once per process rather than once per handler.
	/// </summary>
	private static bool logged;

	private static MethodBase TargetMethod()
	{
		return AccessTools.Method("CompanyIssuedProtogen.Protogen.ProtogenHandler:LateUpdate");
	}

	private static void Postfix(MonoBehaviour __instance)
	{
		// Only a public player field is found here, unlike RendererOf, which also searches
		// non-public fields.
		FieldInfo field = __instance.GetType().GetField("player");
		PlayerControllerB player = field == null ? null : field.GetValue(__instance) as PlayerControllerB;
		if (!player || !player.thisPlayerModel)
		{
			return;
		}
		bool attached = Field<bool>(__instance, "isAttached");
		Renderer body = RendererOf(__instance, "bodyRenderer");
		bool isLocal = GameNetworkManager.Instance && player == GameNetworkManager.Instance.localPlayerController;
		bool shadowOnly = attached && isLocal && body && !body.enabled && !player.isPlayerDead;
		int layer = shadowOnly ? player.thisPlayerModel.gameObject.layer : VisibleLayer(player);
		Place(__instance, "bodyRenderer", layer, shadowOnly);
		Place(__instance, "earsRenderer", layer, shadowOnly);
		Place(__instance, "tailRenderer", layer, shadowOnly);
		Place(__instance, "tankRenderer", layer, shadowOnly);
		Renderer arms = RendererOf(__instance, "armsRenderer");
		if (arms)
		{
			arms.shadowCastingMode = ShadowCastingMode.Off;
		}
		if (!logged)
		{
			logged = true;
			Plugin.Log.LogInfo("Other protogens stay visible in first person.");
		}
	}

	private static int VisibleLayer(PlayerControllerB player)
	{
		int layer = player.thisPlayerModel.gameObject.layer;
		Camera camera = null;
		if (GameNetworkManager.Instance && GameNetworkManager.Instance.localPlayerController)
		{
			camera = GameNetworkManager.Instance.localPlayerController.gameplayCamera;
		}
		if (!camera)
		{
			// With no camera, layer 23 is replaced by 0 and any other layer is kept.
			if (layer != 23)
			{
				return layer;
			}
			return 0;
		}
		if ((camera.cullingMask & (1 << layer)) != 0)
		{
			return layer;
		}
		// Falls back to the lowest layer the camera draws, e.g. a mask of 0b1000 gives layer 3.
		for (int i = 0; i < 32; i++)
		{
			if ((camera.cullingMask & (1 << i)) != 0)
			{
				return i;
			}
		}
		return 0;
	}

	private static void Place(MonoBehaviour handler, string fieldName, int layer, bool shadowOnly)
	{
		Renderer renderer = RendererOf(handler, fieldName);
		if (!renderer)
		{
			return;
		}
		renderer.gameObject.layer = layer;
		renderer.shadowCastingMode = shadowOnly ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.On;
		if (shadowOnly)
		{
			// Shadow-only renderers must be enabled, or they would cast no shadow at all.
			renderer.enabled = true;
		}
		if (renderer is SkinnedMeshRenderer skinned)
		{
			skinned.updateWhenOffscreen = true;
		}
	}

	private static Renderer RendererOf(MonoBehaviour handler, string fieldName)
	{
		FieldInfo field = handler.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		if (field != null)
		{
			return field.GetValue(handler) as Renderer;
		}
		return null;
	}

	private static T Field<T>(MonoBehaviour handler, string fieldName)
	{
		FieldInfo field = handler.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		if (field != null)
		{
			return (T)field.GetValue(handler);
		}
		// A missing field yields default(T), so a handler without isAttached counts as not
		// attached.
		return default(T);
	}
}
internal struct Look
{
	public bool UseProfilePicture;

	public bool HasPrimary;

	public bool HasSecondary;

	public Color Primary;

	public Color Secondary;

	public string Body;

	public string Ear;

	public string Tail;
}
