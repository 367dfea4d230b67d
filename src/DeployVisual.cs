/*
 * Builds a renderer-only copy of a source character hierarchy and keeps it following an
 * ArcadeActor. Create clones the source transform tree, adds mesh renderers that all share one
 * ghost material copy, and adds animators that share the source's avatar and controller. It then
 * places the root at the actor, plays Idle and calls Synchronize once. Each LateUpdate calls
 * Synchronize again, which eases the root's yaw toward the actor's deploy facing, shows or hides
 * the renderers from the actor's state and writes movement and aim parameters into every copied
 * animator. OnDestroy frees the copied materials.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace EntertainmentPack
{
    /// <summary>
    /// Renderer-only ghost copy of a deployed character. No CharacterBody is
    /// created; position, facing, grounding and aim are copied from the
    /// owning actor, and the copied animators are driven from those values.
    /// </summary>
    public sealed class DeployVisual : MonoBehaviour
    {
        /// <summary>
        /// Materials created by CreateMaterial's cache; this component owns them and destroys each
        /// one in OnDestroy.
        /// </summary>
        readonly List<Material> materials = new List<Material>();
        /// <summary>
        /// Copied renderers whose visibility Synchronize switches every frame; destroyed entries
        /// are skipped there.
        /// </summary>
        readonly List<Renderer> renderers = new List<Renderer>();
        /// <summary>
        /// Actor the visual mirrors; once it is destroyed, the next Synchronize destroys this
        /// visual.
        /// </summary>
        ArcadeActor owner;
        Animator[] animators = System.Array.Empty<Animator>();
        /// <summary>
        /// x and y are the pitch minimum and maximum, z and w the yaw minimum and maximum; these
        /// defaults stay in use when the source has no AimAnimator.
        /// </summary>
        Vector4 aimRanges = new Vector4(-60f, 60f, -180f, 180f);

        internal static DeployVisual Create(ArcadeActor actor, GameObject source)
        {
            // The root stays inactive until it has been placed, so the half-built hierarchy is
            // neither drawn nor updated and LateUpdate cannot run before setup ends.
            GameObject root = new GameObject("MICRO-GAMER MUL-T Visual");
            root.SetActive(false);
            DeployVisual visual = root.AddComponent<DeployVisual>();
            visual.owner = actor;

            // Any exception during the build destroys the partial root before rethrowing, so no
            // orphan object is left in the scene.
            try
            {
                // No CharacterBody/ModelLocator exists for a deploy attempt, so
                // RoR2.AimAnimator's normal renderer visibility test can never
                // drive its cycle parameters. Capture the exact configured
                // ranges and provide those parameters from the actor's real
                // DeployAim in Synchronize().
                AimAnimator aiming = source.GetComponentInChildren<AimAnimator>(true);
                if (aiming)
                {
                    visual.aimRanges = new Vector4(aiming.pitchRangeMin,
                        aiming.pitchRangeMax, aiming.yawRangeMin, aiming.yawRangeMax);
                }

                var materialCopies = new Dictionary<Material, Material>();
                var transforms = new Dictionary<Transform, Transform>();
                // Recursively mirrors each transform's local position, rotation and scale under
                // the given parent and records original-to-copy in transforms. Children are built
                // before the copy's own activeSelf is set, so every renderer and animator lookup
                // below finds its twin.
                Transform Copy(Transform original, Transform parent)
                {
                    GameObject child = new GameObject(original.name);
                    child.transform.SetParent(parent, false);
                    child.transform.localPosition = original.localPosition;
                    child.transform.localRotation = original.localRotation;
                    child.transform.localScale = original.localScale;
                    transforms.Add(original, child.transform);
                    foreach (Transform grandchild in original) Copy(grandchild, child.transform);
                    child.SetActive(original.gameObject.activeSelf);
                    return child.transform;
                }

                // Returns one cached copy per original material, so repeated calls with the same
                // ghost material share a single instance. Each new copy is also recorded in
                // visual.materials so OnDestroy can free it.
                Material CopyMaterial(Material original)
                {
                    if (materialCopies.TryGetValue(original, out Material copy)) return copy;
                    copy = new Material(original);
                    copy.name = original.name + " (MICRO-GAMER DEPLOY)";
                    // Turn off the print cutoff reveal so the copy is fully shown.
                    copy.DisableKeyword("PRINT_CUTOFF");
                    if (copy.HasProperty("_PrintOn")) copy.SetFloat("_PrintOn", 0f);
                    if (copy.HasProperty("_Fade")) copy.SetFloat("_Fade", 1f);
                    materialCopies.Add(original, copy);
                    visual.materials.Add(copy);
                    return copy;
                }

                // The copied root's transform is replaced by the plugin's deploy offset, rotation
                // and scale, and it is forced active whatever the source root's state.
                Transform modelRoot = Copy(source.transform, root.transform);
                modelRoot.localPosition = Plugin.DeployOffset;
                modelRoot.localRotation = Plugin.DeployRotation;
                modelRoot.localScale = Plugin.DeployScale;
                modelRoot.gameObject.SetActive(true);

                // Renderers listed with a default material in any CharacterModel act as a filter.
                // If at least one was found, only those renderers are copied; if none were found,
                // every mesh renderer is copied.
                var defaultMaterials = new Dictionary<Renderer, Material>();
                foreach (CharacterModel model in source.GetComponentsInChildren<CharacterModel>(true))
                {
                    foreach (CharacterModel.RendererInfo info in model.baseRendererInfos)
                    {
                        if (info.renderer && info.defaultMaterial)
                            defaultMaterials[info.renderer] = info.defaultMaterial;
                    }
                }

                // Only skinned and plain mesh renderers are copied; particle, line and other
                // renderer types are skipped.
                foreach (Renderer sourceRenderer in source.GetComponentsInChildren<Renderer>(true))
                {
                    if (!(sourceRenderer is SkinnedMeshRenderer) &&
                        !(sourceRenderer is MeshRenderer)) continue;
                    // The copy passes when the filter is empty or when this renderer is in it;
                    // otherwise the renderer is skipped.
                    if (!(defaultMaterials.Count <= 0 ||
                        defaultMaterials.TryGetValue(sourceRenderer, out Material defaultMaterial))) continue;
                    // The lookup cannot miss, because Copy mapped every transform under source,
                    // including source itself.
                    GameObject target = transforms[sourceRenderer.transform].gameObject;

                    // Inactive parents are intentionally false in the library
                    // prefab; make the visual hierarchy renderable without
                    // resyncing or touching the source prefab.
                    for (Transform active = target.transform; active && active != root.transform; active = active.parent)
                        active.gameObject.SetActive(true);

                    Renderer renderer;
                    // Bones are remapped to their copies. A null or unmapped bone, or root bone,
                    // falls back to modelRoot, so the mesh still binds to the copied tree.
                    // Blend-shape weights are copied once here and are never resynced afterwards.
                    if (sourceRenderer is SkinnedMeshRenderer skin)
                    {
                        SkinnedMeshRenderer copy = target.AddComponent<SkinnedMeshRenderer>();
                        copy.sharedMesh = skin.sharedMesh;
                        Transform[] sourceBones = skin.bones;
                        Transform[] copyBones = new Transform[sourceBones.Length];
                        for (int i = 0; i < sourceBones.Length; i++)
                            copyBones[i] = sourceBones[i] && transforms.TryGetValue(sourceBones[i], out Transform bone) ? bone : modelRoot;
                        copy.bones = copyBones;
                        copy.rootBone = skin.rootBone && transforms.TryGetValue(skin.rootBone, out Transform rootBone) ? rootBone : modelRoot;
                        copy.localBounds = skin.localBounds;
                        copy.updateWhenOffscreen = true;
                        copy.quality = skin.quality;
                        if (skin.sharedMesh)
                            for (int i = 0; i < skin.sharedMesh.blendShapeCount; i++)
                                copy.SetBlendShapeWeight(i, skin.GetBlendShapeWeight(i));
                        renderer = copy;
                    }
                    else
                    {
                        // A mesh renderer with no filter or mesh is skipped. The ancestors
                        // activated above stay active.
                        MeshFilter filter = sourceRenderer.GetComponent<MeshFilter>();
                        if (!filter || !filter.sharedMesh) continue;
                        target.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                        renderer = target.AddComponent<MeshRenderer>();
                    }

                    // Every copied renderer uses the same ghost copy in two material slots, casts
                    // and receives no shadows, and its property block pins _Fade to 1 and _PrintOn
                    // to 0.
                    Material ghost = CopyMaterial(Plugin.DeployGhostMaterial);
                    renderer.sharedMaterials = new[] { ghost, ghost };
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    MaterialPropertyBlock block = new MaterialPropertyBlock();
                    block.SetFloat("_Fade", 1f);
                    block.SetFloat("_PrintOn", 0f);
                    renderer.SetPropertyBlock(block);
                    renderer.forceRenderingOff = false;
                    renderer.enabled = true;
                    visual.renderers.Add(renderer);
                }

                // One animator is added at each copied transform that had an animator; parameter
                // values are not copied from the source.
                var animatorList = new List<Animator>();
                foreach (Animator sourceAnimator in source.GetComponentsInChildren<Animator>(true))
                {
                    Animator copy = transforms[sourceAnimator.transform].gameObject.AddComponent<Animator>();
                    // Share the avatar and controller assets; root motion is
                    // not applied and the animator always animates.
                    copy.avatar = sourceAnimator.avatar;
                    copy.runtimeAnimatorController = sourceAnimator.runtimeAnimatorController;
                    copy.applyRootMotion = false;
                    copy.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    animatorList.Add(copy);
                }
                visual.animators = animatorList.ToArray();

                // Place the visual, activate it and start every animator in
                // its Body layer's Idle state at normalizedTime zero; LateUpdate
                // drives the parameters from then on.
                root.transform.SetPositionAndRotation(actor.transform.position,
                    Quaternion.Euler(0f, actor.DeployFacing, 0f));
                root.SetActive(true);
                foreach (Animator animator in visual.animators)
                {
                    // Animators without a Body layer or an Idle state in it keep their
                    // controller's default state.
                    int layer = animator.GetLayerIndex("Body");
                    int idle = Animator.StringToHash("Idle");
                    if (layer >= 0 && animator.HasState(layer, idle)) animator.Play(idle, layer, 0f);
                }
                // Running once before returning gives the first frame a correct pose and
                // visibility.
                visual.Synchronize();
                Debug.Log("MICRO-GAMER DEPLOY: ghost MUL-T visual created with " +
                    visual.renderers.Count + " body renderers and " +
                    visual.animators.Length + " animators.");
                return visual;
            }
            catch
            {
                // The destroy is deferred by Unity until later in the frame; the original
                // exception still reaches the caller.
                Object.Destroy(root);
                throw;
            }
        }

        internal void Synchronize()
        {
            // When the owner is gone, the visual destroys itself and does nothing else.
            if (!owner) { Destroy(gameObject); return; }
            // Follow the actor's position and ease toward its deploy facing
            // each frame rather than snapping.
            Quaternion target = Quaternion.Euler(0f, owner.DeployFacing, 0f);
            // The blend factor 1 - e^(-8·dt) keeps the easing independent of frame rate. At 60 fps
            // dt is about 0.0167, so each frame closes about 12.5% of the remaining angle.
            transform.SetPositionAndRotation(owner.transform.position,
                Quaternion.Slerp(transform.rotation, target,
                    1f - Mathf.Exp(-8f * Time.deltaTime)));

            // Visible only while the actor is deployed, enabled and has a body whose health
            // component reports alive.
            bool visible = owner.Deployed && owner.enabled && owner.Body &&
                owner.Body.healthComponent && owner.Body.healthComponent.alive;
            foreach (Renderer renderer in renderers)
            {
                if (!renderer) continue;
                renderer.forceRenderingOff = !visible;
                renderer.enabled = visible;
            }
            // Without a body there is no speed to drive the walk; the visual stays hidden.
            if (!owner.Body) return;

            // Deploy velocity only drives the walk while deployed; the walk
            // projection uses the visual's own yaw.
            bool moving = owner.Phase == ArcadePhase.Deployed;
            // Velocity counts only in the Deployed phase and is zero otherwise. walkVelocity is
            // that velocity in the visual's local frame. horizontalSpeed is the world XZ length:
            // (3, 0, 4) gives 5.
            Vector3 velocity = (moving ? owner.DeployVelocity : Vector3.zero);
            Vector3 walkVelocity = Quaternion.Inverse(transform.rotation) * velocity;
            float horizontalSpeed = new Vector2(velocity.x, velocity.z).magnitude;
            // Item1 and Item2 of this result feed forwardSpeed and rightSpeed below.
            var walk = WalkerPose.Project(velocity.x, velocity.z,
                transform.eulerAngles.y, owner.Body.moveSpeed);

            // Aim is turned into the visual's local frame. Pitch is the negated elevation, so
            // aiming up is negative: (0, 1, 1) gives -45°. Yaw is positive to the right: (1, 0, 1)
            // gives 45°.
            Vector3 aim = Quaternion.Inverse(transform.rotation) * owner.DeployAim;
            float pitch = -Mathf.Atan2(aim.y,
                new Vector2(aim.x, aim.z).magnitude) * Mathf.Rad2Deg;
            float yaw = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;

            foreach (Animator animator in animators)
            {
                // Parameters are matched by name, so controllers lacking a name are simply not
                // written.
                foreach (AnimatorControllerParameter p in animator.parameters)
                {
                    string n = p.name;
                    if (p.type == AnimatorControllerParameterType.Bool)
                    {
                        if (n == "isGrounded") animator.SetBool(n, owner.DeployGrounded);
                        if (n == "isSprinting") animator.SetBool(n, moving && owner.Body.isSprinting);
                        // The 0.05 threshold keeps tiny drift from triggering the moving state.
                        if (n == "isMoving") animator.SetBool(n, horizontalSpeed > 0.05f);
                    }
                    if (p.type == AnimatorControllerParameterType.Float)
                    {
                        float value;
                        switch (n)
                        {
                            case "forwardSpeed":
                                value = walk.Item1; break;
                            case "rightSpeed":
                                value = walk.Item2; break;
                            // upSpeed is zero on the ground; in the air it is the local vertical
                            // velocity.
                            case "upSpeed": value = owner.DeployGrounded ? 0f : walkVelocity.y; break;
                            case "walkSpeed": value = owner.Body.moveSpeed; break;
                            case "mainRootPlaybackRate":
                                // Scales root playback to move speed; for example, a move speed of
                                // 14 with a root speed of 7 and a scale x of 0.5 gives 14 / 3.5 =
                                // 4. The denominator is floored at 0.01 so a zero scale cannot
                                // divide by zero.
                                value = owner.Body.moveSpeed / Mathf.Max(0.01f,
                                    Plugin.DeployRootSpeed * Mathf.Abs(Plugin.DeployScale.x));
                                break;
                            case "turnAngle":
                                value = 0f; break;
                            // The pitch cycle is inverted relative to the aim range.
                            case "aimPitchCycle":
                                value = 1f - WalkerPose.AimCycle(pitch, aimRanges.x, aimRanges.y);
                                break;
                            case "aimYawCycle":
                                value = WalkerPose.AimCycle(yaw, aimRanges.z, aimRanges.w); break;
                            // Aim is released while sprinting.
                            case "aimWeight":
                                value = owner.Body.isSprinting ? 0f : 1f; break;
                            // Unlisted float parameters continue the parameter loop, so SetFloat
                            // is skipped for them.
                            default: continue;
                        }
                        animator.SetFloat(n, value);
                    }
                }
            }
        }

        /// <summary>
        /// LateUpdate runs after every Update in the frame, so it reads the actor's values from
        /// this frame.
        /// </summary>
        void LateUpdate() => Synchronize();

        void OnDestroy()
        {
            // Only the copied materials are destroyed; meshes, avatars and controllers stay shared
            // with the source and are left alone.
            foreach (Material material in materials) if (material) Destroy(material);
        }
    }
}
