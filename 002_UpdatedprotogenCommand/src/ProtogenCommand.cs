using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace UpdatedprotogenCommand;

[HarmonyPatch]
internal static class VisibilityFix
{
	private static bool logged;

	private static MethodBase TargetMethod()
	{
		return AccessTools.Method("CompanyIssuedProtogen.Protogen.ProtogenHandler:LateUpdate", (Type[])null, (Type[])null);
	}

	private static void Postfix(MonoBehaviour __instance)
	{
		// Only a public "player" field is looked up; without a player or model the handler is left
		// untouched.
		FieldInfo field = __instance.GetType().GetField("player");
		PlayerControllerB val = ((field == null) ? null : (field.GetValue(__instance) as PlayerControllerB));
		if (!(bool)(Object)(object)val || !(bool)(Object)(object)val.thisPlayerModel)
		{
			return;
		}
		bool flag = Field<bool>(__instance, "isAttached");
		Renderer val2 = RendererOf(__instance, "bodyRenderer");
		bool num = (bool)(Object)(object)GameNetworkManager.Instance && (Object)(object)val == (Object)(object)GameNetworkManager.Instance.localPlayerController;
		// Shadow-only applies just when attached, local, alive, and the game has already disabled
		// the body renderer for first person.
		bool flag2 = flag && num && (bool)(Object)(object)val2 && !val2.enabled && !val.isPlayerDead;
		// A local wearer whose body renderer is hidden stays on the player model's own layer and
		// only casts a shadow; everyone else is moved to a layer the local camera draws.
		int num2 = (flag2 ? ((Component)val.thisPlayerModel).gameObject.layer : VisibleLayer(val));
		Place(__instance, "bodyRenderer", num2, flag2);
		Place(__instance, "earsRenderer", num2, flag2);
		Place(__instance, "tailRenderer", num2, flag2);
		Place(__instance, "tankRenderer", num2, flag2);
		Renderer val3 = RendererOf(__instance, "armsRenderer");
		if ((bool)(Object)(object)val3)
		{
			val3.shadowCastingMode = ShadowCastingMode.Off;
		}
		if (!logged)
		{
			logged = true;
			UpdatedprotogenCommand.Plugin.Log.LogInfo((object)"Other protogens stay visible in first person.");
		}
	}

	private static int VisibleLayer(PlayerControllerB player)
	{
		int layer = ((Component)player.thisPlayerModel).gameObject.layer;
		Camera val = (Camera)null;
		if ((bool)(Object)(object)GameNetworkManager.Instance && (bool)(Object)(object)GameNetworkManager.Instance.localPlayerController)
		{
			val = GameNetworkManager.Instance.localPlayerController.gameplayCamera;
		}
		if (!(bool)(Object)(object)val)
		{
			// With no local camera, layer 23 falls back to layer 0; any other layer is kept.
			if (layer != 23)
			{
				return layer;
			}
			return 0;
		}
		if ((val.cullingMask & (1 << layer)) != 0)
		{
			return layer;
		}
		// If the camera culls the model's layer, the lowest layer in its culling mask is used; an
		// empty mask yields 0.
		for (int i = 0; i < 32; i++)
		{
			if ((val.cullingMask & (1 << i)) != 0)
			{
				return i;
			}
		}
		return 0;
	}

	private static void Place(MonoBehaviour handler, string fieldName, int layer, bool shadowOnly)
	{
		Renderer val = RendererOf(handler, fieldName);
		if (!(bool)(Object)(object)val)
		{
			return;
		}
		((Component)val).gameObject.layer = layer;
		val.shadowCastingMode = (shadowOnly ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.On);
		if (shadowOnly)
		{
			// Re-enables the renderer the game turned off so the shadow still draws; ShadowsOnly
			// keeps the mesh itself hidden.
			val.enabled = true;
		}
		if (val is SkinnedMeshRenderer val2)
		{
			// Keeps skinned bounds updated so the shadow is not culled while the mesh is off
			// screen.
			val2.updateWhenOffscreen = true;
		}
	}

	private static Renderer RendererOf(MonoBehaviour handler, string fieldName)
	{
		FieldInfo field = handler.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		if (!(field == null))
		{
			return field.GetValue(handler) as Renderer;
		}
		return null;
	}

	private static T Field<T>(MonoBehaviour handler, string fieldName)
	{
		FieldInfo field = handler.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		if (!(field == null))
		{
			// Throws if the field holds a value not castable to T; a missing field gives
			// default(T).
			return (T)field.GetValue(handler);
		}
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
