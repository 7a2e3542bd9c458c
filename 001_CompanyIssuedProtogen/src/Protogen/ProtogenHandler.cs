/*
 * Owns one protogen model instance for a single player and keeps it in step with that player.
 * Initialize runs once to find the body, create the first-person arm renderer, and instantiate the
 * ears, tail and tank. AttachToPlayer then binds the bones, parents those extras to the Head,
 * Spine and Chest bones, and starts following the player. Each LateUpdate hides the vanilla body,
 * sets visibility for the body and the first-person arms, and switches between live bones and
 * temporary bones on the dead body. It also updates the face material. OnDestroy unregisters the
 * handler from ProtogenManager.
 */
using CompanyIssuedProtogen.Patches;
using UnityEngine;

namespace CompanyIssuedProtogen.Protogen
{
    internal class ProtogenHandler : MonoBehaviour
    {
        /// <summary>
        /// Set by AttachToPlayer and cleared by RemoveFromPlayer; every visibility check requires
        /// it.
        /// </summary>
        public bool isAttached = false;
        private bool isInitialized = false;

        /// <summary>
        /// While the player is dead, UpdateVisuals attaches temporary bones when this is true and
        /// removes them when it is false.
        /// </summary>
        public bool validDeadbody = false;

        public GameNetcodeStuff.PlayerControllerB player;

        public Transform body;
        public Renderer bodyRenderer;
        Renderer armsRenderer;
        MaterialPropertyBlock armsBlock;

        public Transform ears;
        public Renderer earsRenderer;

        public Transform tail;
        public Renderer tailRenderer;

        public Transform tank;
        public Renderer tankRenderer;

        public BoneMimicHandler bones;
        /// <summary>
        /// Bones bound to the dead body; while they exist, the main bones are disabled by
        /// IsTracking.
        /// </summary>
        public BoneMimicHandler temp_bones;

        FacialExpression expression;
        /// <summary>
        /// A working copy of the body renderer's materials, in which slot 3 holds the face.
        /// </summary>
        Material[] body_materials;

        public void UpdateCosmetics()
        {
            ProtogenTextureKit kit = ProtogenManager.GetTextureKit(ProtogenUtil.GetPlayerID(player));
            ProtogenTextures.ApplyTextures(this, kit);
            ProtogenTextures.UpdateSuit(this);

            // The cached array is refreshed after textures change, so expression swaps write over
            // the current materials.
            body_materials = bodyRenderer.materials;
        }

        public void UpdateExpression()
        {
            // Checks run in priority order. Dead gives None. An emote gives Point when emoteNumber
            // is above 1, and Dance otherwise. Fear of at least 0.9 combined with insanity above
            // half the maximum gives Crash, and either one alone gives Paranoid. Otherwise fear of
            // at least 0.4 or any insanity gives Point, and Default covers the rest. For example,
            // fear 0.5 with insanity 0 gives Point.
            FacialExpression newExpression = expression;
            if (player.isPlayerDead) newExpression = FacialExpression.None;
            else if (player.performingEmote)
            {
                if (player.playerBodyAnimator.GetInteger("emoteNumber") > 1) newExpression = FacialExpression.Point;
                else newExpression = FacialExpression.Dance;
            }
            else if (player.playersManager.fearLevel >= 0.9f && player.insanityLevel > player.maxInsanityLevel / 2) newExpression = FacialExpression.Crash;
            else if (player.playersManager.fearLevel >= 0.9f || player.insanityLevel > player.maxInsanityLevel / 2) newExpression = FacialExpression.Paranoid;
            else if (player.playersManager.fearLevel >= 0.4f || player.insanityLevel > 0f) newExpression = FacialExpression.Point;
            else newExpression = FacialExpression.Default;

            // The materials array is assigned only on a change, because the setter replaces the
            // whole set every time.
            if (newExpression != expression)
            {
                expression = newExpression;
                body_materials[3] = ProtogenExpressions.GetFacialMaterial(expression);
                bodyRenderer.materials = body_materials;
            }
        }

        public void Initialize()
        {
            // Repeated calls return early, so the extras are never instantiated twice.
            if (isInitialized) return;

            body = transform.Find("ProtoBody");
            bodyRenderer = body.GetComponent<SkinnedMeshRenderer>();

            armsRenderer = ProtogenArms.CreateView(bodyRenderer as SkinnedMeshRenderer);
            // Because this IK handler exists, AttachBones later finds it and adds no second one.
            gameObject.AddComponent<SimpleIKHandler>();

            // The extras start unparented; AttachToPlayer moves them onto the bones.
            ears = Instantiate(ProtogenPrefabs.prefab_ears).transform;
            earsRenderer = ears.GetComponent<SkinnedMeshRenderer>();
            tail = Instantiate(ProtogenPrefabs.prefab_tail).transform;
            tailRenderer = tail.GetComponent<SkinnedMeshRenderer>();
            tank = Instantiate(ProtogenPrefabs.prefab_tank).transform;
            tankRenderer = tank.GetComponent<MeshRenderer>();
            ears.gameObject.AddComponent<WigglyBones>();
            tail.gameObject.AddComponent<WigglyBones>();

            body_materials = bodyRenderer.materials;

            isInitialized = true;
        }

        public void AttachToPlayer(GameNetcodeStuff.PlayerControllerB player)
        {
            this.player = player;
            // Initialize must have run first, since the extras parented below are created there.
            bones = ProtogenBones.AttachBones(this);

            ears.SetParent(bones.GetOriginalBone("Head"), false);
            tail.SetParent(bones.GetOriginalBone("Spine"), false);
            tank.SetParent(bones.GetOriginalBone("Chest"), false);

            // This runs after the pairing, so the target hands and feet can be resolved.
            ProtogenBones.UpdateIKTargets(transform, bones);

            isAttached = true;

            // Mirror the game's viewmodel arms with our own arm renderer.
            ProtogenArms.FollowViewmodel(armsRenderer, player.thisPlayerModelArms);

            MatchPlayerMaterial(player);

            IsVisible(true);
            // worldPositionStays false keeps the local values, and FollowBody sets the world
            // position each frame.
            transform.SetParent(player.transform, false);
        }

        private void MatchPlayerMaterial(GameNetcodeStuff.PlayerControllerB player)
        {
            if (!player || !player.thisPlayerModel) return;
            // The vanilla model's shader and layer are reused, so the protogen is drawn under the
            // same shader and layer-based camera culling.
            Material reference = player.thisPlayerModel.sharedMaterial;
            if (!reference || !reference.shader) return;

            int layer = player.thisPlayerModel.gameObject.layer;
            ApplyReferenceShader(bodyRenderer, reference, layer);
            ApplyReferenceShader(earsRenderer, reference, layer);
            ApplyReferenceShader(tailRenderer, reference, layer);
            ApplyReferenceShader(tankRenderer, reference, layer);
        }

        private void ApplyReferenceShader(Renderer renderer, Material reference, int layer)
        {
            if (!renderer) return;
            renderer.gameObject.layer = layer;
            // The materials getter returns the renderer's instances; the edited array is assigned
            // back to apply the shader.
            Material[] materials = renderer.materials;
            for (int i = 0; i < materials.Length; i++)
                if (materials[i]) materials[i].shader = reference.shader;
            renderer.materials = materials;
        }

        public void RemoveFromPlayer()
        {
            IsVisible(false);
            RemoveFromDeadBody();

            // DestroyImmediate removes the bone handler at once, before the handler is detached
            // and unparented.
            DestroyImmediate(bones);
            bones = null;

            isAttached = false;
            validDeadbody = false;
            player = null;
            transform.SetParent(null, false);
        }

        public void AttachToDeadBody()
        {
            if (HasDeadBody())
            {
                temp_bones = ProtogenBones.AttachTempBones(this, player.deadBody.transform);
            }
        }

        public void RemoveFromDeadBody()
        {
            DestroyImmediate(temp_bones);
            temp_bones = null;
            validDeadbody = false;
        }

        public bool HasDeadBody()
        {
            return player.isPlayerDead && player.deadBody != null && player.deadBody.gameObject.activeSelf;
        }

        public void UpdateVisuals()
        {
            // The body shows when attached and either alive or with an active dead body. It also
            // needs a dead body, a non-local player, or a local player in third person. So a
            // living local player in first person sees arms only.
            bool isVisible = isAttached && (HasDeadBody() || !player.isPlayerDead) && (HasDeadBody() || !ProtogenUtil.IsLocal(player) || ProtogenUtil.IsLocalThirdPerson(player));

            // While dead, temporary bones follow validDeadbody; once the player is alive again
            // they are dropped.
            if (player.isPlayerDead)
            {
                if (temp_bones && !validDeadbody) RemoveFromDeadBody();
                else if (!temp_bones && validDeadbody) AttachToDeadBody();
            }
            else if (temp_bones) RemoveFromDeadBody();

            // Arms show only for the living local player in first person.
            bool showArms = isAttached && ProtogenUtil.IsLocal(player) && !ProtogenUtil.IsLocalThirdPerson(player) && !player.isPlayerDead && !HasDeadBody();

            SetBodyVisible(isVisible);
            SetRendererVisible(armsRenderer, showArms);
            if (showArms) SyncArms();
            // Tracking and following continue when only the arms are shown.
            IsTracking(isVisible || showArms);
            FollowBody(isVisible || showArms);
        }

        public void IsVisible(bool visible)
        {
            SetBodyVisible(visible);
            if (!visible) SetRendererVisible(armsRenderer, false);
            IsTracking(visible);
            FollowBody(visible);
        }

        private void SetBodyVisible(bool visible)
        {
            SetRendererVisible(bodyRenderer, visible);
            SetRendererVisible(earsRenderer, visible);
            SetRendererVisible(tailRenderer, visible);
            SetRendererVisible(tankRenderer, visible);
        }

        private void SyncArms()
        {
            if (!armsRenderer || !bodyRenderer) return;

            armsRenderer.gameObject.layer = bodyRenderer.gameObject.layer;
            // Materials and per-slot property blocks are copied so the arms look like the body.
            armsRenderer.sharedMaterials = bodyRenderer.sharedMaterials;

            armsBlock ??= new MaterialPropertyBlock();
            int count = bodyRenderer.sharedMaterials.Length;
            for (int slot = 0; slot < count; slot++)
            {
                armsBlock.Clear();
                bodyRenderer.GetPropertyBlock(armsBlock, slot);
                armsRenderer.SetPropertyBlock(armsBlock, slot);
            }
        }

        private void SetRendererVisible(Renderer renderer, bool visible)
        {
            if (!renderer) return;
            renderer.enabled = visible;
        }

        public void IsTracking(bool tracking)
        {
            // The main bones stay off while temporary bones exist, so only the dead body drives
            // the pose.
            if (bones) bones.enabled = tracking && !temp_bones;
            if (temp_bones) temp_bones.enabled = tracking;
        }

        public void FollowBody(bool follow)
        {
            if (!follow) return;

            // With temporary bones, the model sits at the dead body rather than at the player.
            if (temp_bones) transform.position = player.deadBody.transform.position;
            else transform.position = player.transform.position;
        }

        private void Awake() { }
        private void Start() { }

        private void Update() { }
        private void LateUpdate()
        {
            // A handler without a player (not yet attached, or removed) has nothing to follow.
            if (!player) return;
            // The vanilla body is hidden again every frame.
            PlayerPatch.HideVanillaBody(player);
            UpdateVisuals();
            UpdateExpression();
        }

        private void OnEnable() { }
        /// <summary>
        /// Disabling the handler hides the model and arms and stops tracking.
        /// </summary>
        private void OnDisable()
        {
            IsVisible(false);
        }
        private void OnDestroy()
        {
            // ProtogenManager is told to drop this player's entry.
            if (!player) return;
            ProtogenManager.RemoveProtogen(player);
        }
    }
}
