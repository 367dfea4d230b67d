/*
 * Drives the client side of the arcade mode. It takes over the local player's camera, hides the
 * game HUD and the hardware cursor, draws an IMGUI desktop on a 960×540 virtual canvas, and turns
 * keys, mouse and Rewired buttons into messages sent through ArcadeNetwork. The SetCameraState
 * hook binds a live ArcadeActor on the viewer's body to the static `local` and `rig` fields, and
 * Tick, Draw and the cursor hooks skip their arcade work without that pair. Release restores the
 * cursor and HUD and clears the binding when the actor or rig changes, the body dies or the run
 * ends. Install must run before the hooks fire, and Uninstall removes them before tearing down
 * shared state. All widgets share one acceptUiInput flag, which callers narrow and then restore
 * around nested drawing.
 */
using MonoMod.RuntimeDetour;
using Rewired;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace EntertainmentPack
{
    /// <summary>
    /// All state is static, so one viewer is bound at a time. Binding a different actor or camera
    /// rig releases the previous pair first.
    /// </summary>
    static class ArcadeView
    {
        /// <summary>
        /// Canvas area covering the Clippy portrait and speech bubble drawn by DrawClippyNotice.
        /// While a notice is up, Draw stops phase widgets from taking clicks inside this area so
        /// the notice receives them.
        /// </summary>
        static readonly Rect ClippyArea = new Rect(3f, 306f, 153f, 222f);
        /// <summary>
        /// HUD panels whose CanvasGroup was forced to ignore parent groups. The tuple records
        /// whether this code added the group and what the group's ignoreParentGroups value was
        /// before, so each panel can be put back.
        /// </summary>
        static readonly Dictionary<CanvasGroup, (bool, bool)> modalGroups = new Dictionary<CanvasGroup, (bool, bool)>();
        /// <summary>
        /// Reflected handle to CursorOpener's non-public `_opening` flag, read on each camera
        /// update to find HUD panels that are opening. If GetField finds no such field this is
        /// null, and no panel is preserved.
        /// </summary>
        static readonly System.Reflection.FieldInfo modalOpening = typeof(RoR2.UI.CursorOpener).GetField("_opening", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
        /// <summary>
        /// The actor bound to `rig`. The two are set together in CameraState and cleared together
        /// in Release.
        /// </summary>
        static ArcadeActor local;
        static CameraRigController rig;
        static Hook cursorHook;
        /// <summary>
        /// Persistent object that carries the GUI, voice and feedback components. DontDestroyOnLoad
        /// keeps it across scene loads until Uninstall destroys it.
        /// </summary>
        static GameObject ui;
        static BonziVoice bonziVoice;
        static LocalFeedback feedback;
        /// <summary>
        /// The HUD CanvasGroup that is currently faded out. The fields that follow hold its
        /// original alpha, raycast and interactable settings, and whether the group was added here
        /// and must be destroyed on restore.
        /// </summary>
        static CanvasGroup hiddenHud;
        static float oldHudAlpha;
        static bool addedHudGroup;
        static bool oldHudBlocks;
        static bool oldHudInteractable;
        /// <summary>
        /// Set once the original Cursor lock state and visibility are saved in oldLock and
        /// oldVisible. Later frames therefore never overwrite the saved values with the mode's own
        /// settings.
        /// </summary>
        static bool cursorOwned;
        static bool oldVisible;
        /// <summary>
        /// False until position and rotation hold a real camera pose. The first smoothed frame
        /// copies the game's pose, so the blend starts from where the camera was and not from the
        /// origin.
        /// </summary>
        static bool poseReady;
        static CursorLockMode oldLock;
        static Vector3 position;
        static Quaternion rotation;
        /// <summary>
        /// Free-look camera values used while exploring. yaw also aims the non-exploring orbit,
        /// pitch is kept to -65..75 and zoom to 5..35. sendAt is the earliest time a throttled
        /// control message may go out, and it is shared by cursor and walker input.
        /// </summary>
        static float yaw, pitch = 18f, zoom = 14f, sendAt;
        /// <summary>
        /// Frame on which input was last sampled. SetCameraState can run more than once per frame,
        /// and this check keeps key-down edges and control messages to one per frame.
        /// </summary>
        static int inputFrame = -1;
        static GUIStyle text, large, tileText, command, buttonText;
        /// <summary>
        /// offerPage and offerRound are shared by DrawActionMenu and DrawOffer, and a new
        /// actor.Round resets the page to 0. deathBody holds the instance id of the actor whose
        /// death fade was last started.
        /// </summary>
        static int offerPage, deathBody;
        static uint offerRound;
        static float chipMoveAt, softDropAt;
        /// <summary>
        /// deathAt starts at -100, so DrawDeath sees more than a second elapsed and draws nothing
        /// until NotifyDeath sets it. noticeAt is when the current Clippy notice began fading in.
        /// </summary>
        static float deathAt = -100f, orbitAngle, noticeAt;
        /// <summary>
        /// uint.MaxValue marks "no round seen yet". The first round after Release then re-aims the
        /// orbit and replays the notice fade.
        /// </summary>
        static uint orbitRound = uint.MaxValue, shownNotice;
        /// <summary>
        /// Cursor textures are built once per face colour and reused. Uninstall destroys them.
        /// </summary>
        static readonly Dictionary<Color, Texture2D> cursorVariants = new Dictionary<Color, Texture2D>();
        static readonly Color Desktop = new Color(0.025f, 0.38f, 0.38f);
        static readonly Color Gray = new Color(0.75f, 0.75f, 0.75f);
        static readonly Color Navy = new Color(0.03f, 0.04f, 0.45f);
        static Texture2D cursor;
        static readonly Color[] BlockColors = { new Color(0f, 0.85f, 0.85f), new Color(1f, 0.85f, 0f), new Color(0.7f, 0.15f, 0.8f), new Color(1f, 0.5f, 0f), new Color(0.15f, 0.3f, 1f), new Color(0.2f, 0.85f, 0.2f), new Color(0.95f, 0.15f, 0.15f) };
        /// <summary>
        /// walkingSprint is a sprint toggle kept between frames for deployed walking. acceptUiInput
        /// gates every Clicked call, and Draw and the nested drawers lower it and then restore the
        /// earlier value.
        /// </summary>
        static bool walkingSprint, acceptUiInput;
        /// <summary>
        /// The browser history is rebuilt when the actor instance or the round differs from these
        /// values, so each round starts on the home page.
        /// </summary>
        static int browserOwner;
        static uint browserRound;
        static float browserScroll;
        static bool browserFavorites;
        static BrowserHistory browser = new BrowserHistory();
        static readonly Color DepotBlue = new Color(0.08f, 0.18f, 0.38f);
        static readonly Color DepotTeal = new Color(0f, 0.43f, 0.43f);
        static readonly Color DepotPaper = new Color(0.96f, 0.96f, 0.91f);
        /// <summary>
        /// Text of the bank amount box, edited key by key while bankEditing is true. It holds only
        /// digits, at most ten of them, and may be empty.
        /// </summary>
        static string bankAmount = "1";
        static bool bankEditing;
        static BankTransfer bankRoute;
        /// <summary>
        /// Captions indexed by (int)BankTransfer. DrawBank casts between the two in both
        /// directions, so this order must match the enum values.
        /// </summary>
        static readonly string[] bankRoutes = { "WALLET > DEBIT", "DEBIT > WALLET", "OFF-SHORE > DEBIT", "WALLET > OFF-SHORE", "DEBIT > OFF-SHORE" };
        static readonly Color EbayYellow = new Color(1f, 0.87f, 0.12f);
        static readonly Color EbayCream = new Color(1f, 1f, 0.87f);
        static readonly Color EbayBlue = new Color(0.02f, 0.05f, 0.4f);
        static string ebayInput = "", ebayQuery = "";
        /// <summary>
        /// Category filter for the Ebayzaar pages, where null means all rarities. ebayInput is the
        /// text being typed and ebayQuery is the text last searched.
        /// </summary>
        static MarketRarity? ebayRarity;
        static bool ebaySearchFocused;

        /// <summary>
        /// Opens an address in the shared browser history. Scroll and the favourites pane are reset
        /// only when BrowserHistory.Navigate returns true.
        /// </summary>
        internal static void Navigate(string address)
        {
            if (browser.Navigate(address))
            {
                browserScroll = 0f;
                browserFavorites = false;
            }
        }

        internal static void Install()
        {
            // Detours the getter of MPEventSystem.isCursorVisible. CursorVisible can then report a
            // visible cursor to the game's UI while CursorUpdate keeps the hardware cursor hidden.
            cursorHook = new Hook(
                typeof(RoR2.UI.MPEventSystem).GetProperty("isCursorVisible").GetGetMethod(),
                (Func<RoR2.UI.MPEventSystem, bool> original, RoR2.UI.MPEventSystem events) => CursorVisible(original, events));
            // CameraState replaces the camera pose. CursorUpdate runs after the event system's own
            // LateUpdate, so its cursor settings are applied last.
            On.RoR2.CameraRigController.SetCameraState += CameraState;
            On.RoR2.UI.MPEventSystem.LateUpdate += CursorUpdate;
            ui = new GameObject("Entertainment Pack UI");
            UnityEngine.Object.DontDestroyOnLoad(ui);
            ui.AddComponent<ArcadeGUI>();
            // The voice and feedback components are kept so that Tick can drive them and
            // DrawKeeperShop can read the current voice line.
            bonziVoice = ui.AddComponent<BonziVoice>();
            feedback = ui.AddComponent<LocalFeedback>();
        }

        /// <summary>
        /// With forInput set, reports whether the arcade should ignore the viewer's input; with it
        /// cleared, whether the overlay should not be drawn at all. Input is blocked by an
        /// unfocused window, a missing local user, an open pause screen, a zero time scale, an open
        /// cursor opener, or a focused text field. For drawing, window focus is not required, and a
        /// zero time scale counts only while the window is focused, so an unfocused window keeps
        /// showing the overlay.
        /// </summary>
        static bool Blocked(CameraRigController view, bool forInput = true)
        {
            LocalUser user = view.localUserViewer;
            if ((forInput && !Application.isFocused) || user == null || user.pauseScreenController || Time.timeScale == 0f && (forInput || Application.isFocused)) return true;
            var events = RoR2.UI.MPEventSystem.FindByPlayer(user.inputPlayer);
            // Any cursor opener counted on this player's event system blocks the arcade.
            if (events && events.cursorOpenerCount > 0) return true;
            // A selected uGUI or TextMeshPro input field means the keyboard is being used for
            // typing. In that case WASD and the other keys must not also drive the arcade.
            var selected = UnityEngine.EventSystems.EventSystem.current != null ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject : null;
            return selected != null && (selected.GetComponent<InputField>() || selected.GetComponent<TMPro.TMP_InputField>());
        }

        /// <summary>
        /// Owns the camera while the viewer's body carries a living ArcadeActor. Deployed walking
        /// gets an over-the-shoulder camera, and every other phase gets a smoothed orbit or
        /// free-look camera. This hook is also where mouse and keyboard are sampled into
        /// CursorControl messages, because the scene camera needed for aim rays is at hand.
        /// </summary>
        static void CameraState(On.RoR2.CameraRigController.orig_SetCameraState orig, CameraRigController view, CameraState state)
        {
            LocalUser user = view.localUserViewer;
            ArcadeActor actor = user != null && user.cachedBody ? user.cachedBody.GetComponent<ArcadeActor>() : null;
            // Without a live arcade actor the state is passed to the game unchanged. If this rig
            // was the bound one, Release runs first so the HUD and cursor come back.
            if (!actor || !actor.Body.healthComponent.alive) { if (view == rig) Release(); orig(view, state); return; }
            // Switching to another actor or rig restores the old rig's HUD and cursor before the
            // new pair is bound.
            if (local != actor || rig != view) { Release(); local = actor; rig = view; }
            UpdateHud(view);
            bool locked = Blocked(view);
            // Deployed walking places the camera 1 unit right of and 7 units behind a focus point
            // 1.2 units above the actor, using the game's own camera rotation. A 0.3-radius sphere
            // cast against world geometry pulls the camera in to 0.2 short of any hit, but never
            // closer than 0.5.
            if (actor.Deployed && actor.Phase == ArcadePhase.Deployed)
            {
                Vector3 focus = actor.transform.position + Vector3.up * 1.2f;
                Vector3 sideOffset = state.rotation * new Vector3(1f, 0f, -7f);
                if (Physics.SphereCast(focus, .3f, sideOffset.normalized, out RaycastHit hit, sideOffset.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    sideOffset = sideOffset.normalized * Mathf.Max(.5f, hit.distance - .2f);
                state.position = focus + sideOffset;
                SendWalkerInput(view, actor, locked, state.rotation);
                // Storing the deployed pose lets the smoothed camera below blend out of it when
                // the phase changes, instead of snapping.
                position = state.position; rotation = state.rotation;
                poseReady = true;
                orig(view, state);
                return;
            }
            bool exploring = actor.Exploring && actor.Phase == ArcadePhase.Waiting;
            // Input is taken at most once per frame. For an authored round in the Playing phase
            // nothing is sent here, because Tick sends movement for those rounds.
            if (inputFrame != Time.frameCount)
            {
                if (actor.Phase != ArcadePhase.Playing || actor.CustomRound == null)
                {
                inputFrame = Time.frameCount;
                if (!locked && exploring)
                {
                    // Right-drag looks around at 3 degrees per unit of mouse axis, with pitch kept
                    // inside -65..75 degrees.
                    if (Input.GetMouseButton(1))
                    {
                        yaw += Input.GetAxis("Mouse X") * 3f;
                        pitch = Mathf.Clamp(pitch - Input.GetAxis("Mouse Y") * 3f, -65f, 75f);
                    }
                    // Each wheel unit changes zoom by 2, clamped to 5..35 units.
                    zoom = Mathf.Clamp(zoom - Input.mouseScrollDelta.y * 2f, 5f, 35f);
                }
                // F2 toggles exploring. A left click counts only while exploring, and both need
                // unblocked input.
                bool toggle = !locked && Input.GetKeyDown(KeyCode.F2);
                bool click = !locked && exploring && Input.GetMouseButtonDown(0);
                // Messages are limited to one per 0.05 s (20 per second) unless a toggle, a click
                // or a blocked state must be reported. While blocked, a message goes out every
                // frame with zero movement and MenuOpen set.
                if (Time.unscaledTime >= sendAt || toggle || click || locked)
                {
                    sendAt = Time.unscaledTime + .05f;
                    Vector3 forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                    Vector3 right = Quaternion.Euler(0f, yaw, 0f) * Vector3.right;
                    // Movement follows the free-look yaw only, so pitch never tilts it: W/S is
                    // forward/back, D/A is right/left and E/Q is up/down. Each axis is -1, 0 or 1
                    // and the sum is not normalised, so a diagonal is longer than a straight move.
                    Vector3 move = !locked && exploring ? forward * ((Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0))
                        + right * ((Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0))
                        + Vector3.up * ((Input.GetKey(KeyCode.E) ? 1 : 0) - (Input.GetKey(KeyCode.Q) ? 1 : 0)) : Vector3.zero;
                    // The aim ray runs from the scene camera through the mouse position and is
                    // sent as Origin and Direction.
                    Ray aim = view.sceneCam.ScreenPointToRay(Input.mousePosition);
                    ArcadeNetwork.Control(actor, new CursorControl
                    {
                        Move = move,
                        Origin = aim.origin,
                        Direction = aim.direction,
                        ToggleExplore = toggle,
                        Click = click,
                        MenuOpen = locked
                    });
                }
                }
            }
            // The camera looks at the actor itself while exploring, waiting or getting ready, and
            // at actor.Focus in all other phases.
            Vector3 lookTarget = exploring || actor.Phase == ArcadePhase.Waiting || actor.Phase == ArcadePhase.Ready ? actor.transform.position : actor.Focus;
            // On each new round outside explore mode, the orbit offset is reset and yaw turns to
            // face the look target horizontally. A target within 1 unit (squared length 1) leaves
            // yaw unchanged.
            if (!exploring && orbitRound != actor.Round)
            {
                orbitRound = actor.Round;
                orbitAngle = 0f;
                Vector3 toFocus = lookTarget - actor.transform.position;
                toFocus.y = 0f;
                if (toFocus.sqrMagnitude > 1f) yaw = Quaternion.LookRotation(toFocus).eulerAngles.y;
            }
            // Outside explore mode the camera pitch is 65 degrees at 9 units during Roulette and
            // 15 degrees at 12 units otherwise. The view direction is yaw plus the orbit offset.
            Quaternion angle = exploring ? Quaternion.Euler(pitch, yaw, 0f)
                : Quaternion.Euler(actor.Phase == ArcadePhase.Roulette ? 65 : 15, yaw + orbitAngle, 0f);
            float distance = exploring ? zoom : actor.Phase == ArcadePhase.Roulette ? 9 : 12;
            Vector3 desired = lookTarget - angle * Vector3.forward * distance;
            // A sphere cast from the look target toward the desired spot stops the camera 0.2
            // short of world geometry, while keeping it at least 1 unit from the target.
            if (Physics.SphereCast(lookTarget, .3f, (desired - lookTarget).normalized, out RaycastHit hitBehind, Vector3.Distance(desired, lookTarget), LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                desired = lookTarget + (desired - lookTarget).normalized * Mathf.Max(1f, hitBehind.distance - .2f);
            Quaternion frame = Quaternion.LookRotation((lookTarget - desired).normalized);
            if (!poseReady) { position = state.position; rotation = state.rotation; poseReady = true; }
            // Exponential smoothing that does not depend on frame rate: blend = 1 - e^(-5·dt). At
            // 60 fps (dt ≈ 0.0167) the camera covers about 0.08 of the remaining distance per
            // frame. With FastForward during a transition phase the rate is 20 and the step is
            // about 0.28. Unscaled time keeps the camera moving when the game's time scale
            // changes.
            float blend = 1f - Mathf.Exp(-5f * (actor.FastForward && TransitionTiming.IsTransition(actor.Phase) ? 4 : 1) * Time.unscaledDeltaTime);
            position = Vector3.Lerp(position, desired, blend);
            rotation = Quaternion.Slerp(rotation, frame, blend);
            state.position = position;
            state.rotation = rotation;
            state.fov = 60f;
            orig(view, state);
        }

        /// <summary>
        /// Reads the Rewired player during deployed walking and sends one CursorControl. Movement
        /// lies on the camera's horizontal plane, aim is the camera forward vector, and buttons are
        /// sent as one-shot edges. It shares inputFrame and sendAt with CameraState, so only one of
        /// the two sends in a frame.
        /// </summary>
        static void SendWalkerInput(CameraRigController view, ArcadeActor actor, bool blocked, Quaternion aim)
        {
            if (inputFrame == Time.frameCount) return;
            inputFrame = Time.frameCount;
            Player player = view.localUserViewer.inputPlayer;
            bool attack = !blocked && player.GetButtonDown(7);
            bool recall = !blocked && player.GetButtonDown(10);
            bool jump = !blocked && player.GetButtonDown(4);
            bool interact = !blocked && player.GetButtonDown(5);
            Vector2 move = blocked ? Vector2.zero : new Vector2(player.GetAxis(0), player.GetAxis(1));
            // Button 18 flips the sprint toggle. Any frame with move.y at or below zero cancels
            // it, so sprint lasts only while moving forward.
            if (!blocked && player.GetButtonDown(18)) walkingSprint = !walkingSprint;
            if (move.y <= 0f) walkingSprint = false;
            // Plain movement is throttled to one message per 0.05 s. Any button edge or blocked
            // state is sent at once, so an edge is not dropped by the throttle.
            if (Time.unscaledTime < sendAt && !attack && !recall && !jump && !interact && !blocked) return;
            sendAt = Time.unscaledTime + .05f;
            // Only the yaw of the camera rotation turns the stick input, so looking up or down
            // does not change the walking direction. The full rotation still supplies the aim
            // direction.
            Quaternion horizontal = Quaternion.Euler(0f, aim.eulerAngles.y, 0f);
            Vector3 direction = aim * Vector3.forward;
            ArcadeNetwork.Control(actor, new CursorControl
            {
                Move = horizontal * new Vector3(move.x, 0f, move.y),
                Origin = view.sceneCam.transform.position,
                Direction = direction,
                MenuOpen = blocked,
                Attack = attack,
                Recall = recall,
                Jump = jump,
                Sprint = walkingSprint,
                Interact = interact
            });
        }

        /// <summary>
        /// Replaces MPEventSystem.isCursorVisible. This applies when the game reports no cursor, a
        /// live actor is bound, input is not blocked, and the actor is not walking deployed. In
        /// that case it returns true for the bound viewer's event system or the combined one, and
        /// false for other players' systems.
        /// </summary>
        static bool CursorVisible(Func<RoR2.UI.MPEventSystem, bool> orig, RoR2.UI.MPEventSystem events)
        {
            bool visible = orig(events);
            if (!visible && rig && local && local.Body.healthComponent.alive && !Blocked(rig)
                && (!local.Deployed || local.Phase != ArcadePhase.Deployed))
                return events.localUser == rig.localUserViewer || events.isCombinedEventSystem;
            return visible;
        }

        /// <summary>
        /// Acts only for the bound viewer, after the event system's LateUpdate. Blocked input or a
        /// held Tab returns the cursor through RestoreCursor. Deployed walking locks and hides the
        /// cursor. Otherwise the cursor is unlocked but still hidden, because Draw paints its own
        /// cursor texture.
        /// </summary>
        static void CursorUpdate(On.RoR2.UI.MPEventSystem.orig_LateUpdate orig, RoR2.UI.MPEventSystem events)
        {
            orig(events);
            if (!rig || !local || !local.Body.healthComponent.alive || events.localUser != rig.localUserViewer) return;
            if (Blocked(rig) || Input.GetKey(KeyCode.Tab)) { RestoreCursor(); return; }
            if (local.Deployed && local.Phase == ArcadePhase.Deployed)
            {
                // The lock mode and visibility from before the arcade are saved once, on the first
                // frame the mode takes the cursor, and RestoreCursor brings them back.
                if (!cursorOwned) { oldLock = Cursor.lockState; oldVisible = Cursor.visible; cursorOwned = true; }
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                return;
            }
            if (!cursorOwned) { oldLock = Cursor.lockState; oldVisible = Cursor.visible; cursorOwned = true; }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = false;
        }

        /// <summary>
        /// Per-frame update. The voice and feedback components are ticked whenever they exist, with
        /// a null actor when nothing is bound. The binding is released when the run or body is
        /// gone. In the Playing phase, keys are then turned into moves sent through ArcadeNetwork.
        /// </summary>
        internal static void Tick()
        {
            if (bonziVoice) bonziVoice.Tick(local, !rig || Blocked(rig));
            if (feedback) feedback.Tick(local, !rig || Blocked(rig));
            // Releases as soon as the run ends or the body dies, so the HUD and cursor are
            // restored without waiting for the camera hook.
            if (local && (!Run.instance || !local.Body.healthComponent || !local.Body.healthComponent.alive)) Release();
            if (!local || !rig || Blocked(rig)) return;
            if (local.Phase != ArcadePhase.Playing) return;
            // No further moves are sent once the game is resolved, and holding Tab, which also
            // reveals the HUD, holds input back.
            if (local.GameResolved || Input.GetKey(KeyCode.Tab)) return;
            // Authored rounds that use movement keys get a continuous WASD vector on the x and z
            // axes, at most every 0.05 s, instead of the discrete codes below. That timer reuses
            // chipMoveAt.
            if (local.CustomRound != null && Microgames.UsesMovementKeys(local.Kind))
            {
                if (Time.unscaledTime >= chipMoveAt)
                {
                    chipMoveAt = Time.unscaledTime + .05f;
                    ArcadeNetwork.Control(local, new CursorControl { Move = new Vector3((Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0), 0, (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0)) });
                }
                return;
            }
            if (!Microgames.UsesMovementKeys(local.Kind)) return;
            // Discrete codes, taken from this frame's key presses unless noted. Pinball sends a
            // mask: 1 for A/Q and 2 for D/E, so both at once send 3. The DrawBlocks kind sends 0
            // for A, 1 D, 2 Q, 3 E and 5 W, plus 4 while S is held, repeating every 0.07 s. Chips
            // reads held keys (0 W, 1 D/E, 2 S, 3 A/Q) and repeats every 0.13 s. Rodent uses that
            // layout on presses. The DrawSki kind sends 0 for A/Q and 1 for D/E. -1 means nothing
            // to send.
            int input = -1;
            if (local.Kind == MicrogameKind.Pinball)
            {
                input = (Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.Q) ? 1 : 0) |
                        (Input.GetKeyDown(KeyCode.D) || Input.GetKeyDown(KeyCode.E) ? 2 : 0);
                // For Pinball, a frame with neither flipper key pressed sends nothing.
                if (input == 0) return;
            }
            else if (local.Kind == MicrogameKind.Tetris) { if (Input.GetKeyDown(KeyCode.A)) input = 0; else if (Input.GetKeyDown(KeyCode.D)) input = 1; else if (Input.GetKeyDown(KeyCode.Q)) input = 2; else if (Input.GetKeyDown(KeyCode.E)) input = 3; else if (Input.GetKeyDown(KeyCode.W)) input = 5; else if (Input.GetKey(KeyCode.S) && Time.unscaledTime >= softDropAt) { input = 4; softDropAt = Time.unscaledTime + .07f; } }
            else if (local.Kind == MicrogameKind.Chips)
            {
                // Chips moves repeat while a key is held, but no sooner than 0.13 s after the last
                // one. The timer restarts only when a direction was sent.
                if (Time.unscaledTime < chipMoveAt) return;
                if (Input.GetKey(KeyCode.W)) input = 0; else if (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.E)) input = 1; else if (Input.GetKey(KeyCode.S)) input = 2; else if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.Q)) input = 3;
                if (input >= 0) chipMoveAt = Time.unscaledTime + .13f;
            }
            else if (local.Kind == MicrogameKind.Rodent) { if (Input.GetKeyDown(KeyCode.W)) input = 0; else if (Input.GetKeyDown(KeyCode.D) || Input.GetKeyDown(KeyCode.E)) input = 1; else if (Input.GetKeyDown(KeyCode.S)) input = 2; else if (Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.Q)) input = 3; }
            else if (local.Kind == MicrogameKind.SkiFree) { if (Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.Q)) input = 0; else if (Input.GetKeyDown(KeyCode.D) || Input.GetKeyDown(KeyCode.E)) input = 1; }
            // Non-negative codes are game moves. The menus and widgets in Draw send negative codes
            // through the same call.
            if (input >= 0) ArcadeNetwork.Send(local, input);
        }

        /// <summary>
        /// Builds the shared GUIStyles on first use. GUI.skin can only be read during an OnGUI
        /// pass, so this runs from Draw and not from Install. Once text is set, later calls return
        /// at once.
        /// </summary>
        static void SetupGUI()
        {
            if (text != null) return;
            text = new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.MiddleCenter, richText = false };
            text.normal.textColor = Color.white;
            large = new GUIStyle(text) { fontSize = 40, fontStyle = FontStyle.Bold };
            command = new GUIStyle(large) { fontSize = 82 };
            buttonText = new GUIStyle(text) { fontSize = 14, wordWrap = true };
            tileText = new GUIStyle(text) { fontSize = 32, fontStyle = FontStyle.Bold };
            tileText.normal.textColor = Navy;
            cursor = CursorVariant(Color.white);
        }

        /// <summary>
        /// Returns a cached cursor texture with its face tinted `face`. DesktopCursor pixel value 1
        /// becomes black, 0 becomes transparent and any other value becomes the face colour. Rows
        /// are written in reverse so that DesktopCursor row 0 ends up at the top of the image,
        /// since Texture2D row 0 is the bottom. Point filtering keeps pixels sharp when the GUI
        /// matrix scales them.
        /// </summary>
        static Texture2D CursorVariant(Color face)
        {
            if (cursorVariants.TryGetValue(face, out Texture2D variant)) return variant;
            var texture = new Texture2D(DesktopCursor.Width, DesktopCursor.Height, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Point };
            for (int y = 0; y < DesktopCursor.Height; y++)
                for (int x = 0; x < DesktopCursor.Width; x++)
                    texture.SetPixel(x, DesktopCursor.Height - 1 - y, DesktopCursor.Pixel(x, y) switch { 1 => Color.black, 0 => Color.clear, _ => face });
            texture.Apply();
            cursorVariants.Add(face, texture);
            return texture;
        }

        /// <summary>
        /// Draws a solid rectangle by tinting the white texture with GUI.color. The previous colour
        /// is then restored so the caller's tint is kept.
        /// </summary>
        static void Fill(Rect rect, Color color)
        {
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }

        /// <summary>
        /// Three-tone raised box: a 2-pixel light edge on the top and left, a 2-pixel dark edge on
        /// the bottom and right, and the face inside. inset swaps the edges to black at top-left
        /// and white at bottom-right. For Rect(0,0,10,10) the face is the 6×6 square at (2,2).
        /// </summary>
        static void Bevel(Rect rect, Color face, bool inset = false)
        {
            Fill(rect, inset ? Color.black : Color.white);
            Fill(new Rect(rect.x + 2, rect.y + 2, rect.width - 2, rect.height - 2), inset ? Color.white : new Color(.25f, .25f, .25f));
            Fill(new Rect(rect.x + 2, rect.y + 2, rect.width - 4, rect.height - 4), face);
        }

        /// <summary>
        /// All text goes through MenuFont, using the shared 16-point centred style unless another
        /// style is given.
        /// </summary>
        static void Label(Rect rect, string value, GUIStyle style = null)
        {
            MenuFont.Draw(rect, value, style ?? text);
        }

        /// <summary>
        /// Draws the overlay for the bound actor. It fits the 960×540 canvas into the scene
        /// camera's pixel rectangle, draws the widgets for actor.Phase, then draws the status bar,
        /// any Clippy notice and a software cursor on top. GUI.matrix and GUI.color are restored in
        /// finally, so an exception inside a drawer does not leave other GUI code scaled.
        /// </summary>
        internal static void Draw()
        {
            // During the one-second death fade nothing else is drawn.
            if (DrawDeath()) return;
            if (!local || !rig || !local.Body.healthComponent.alive || (Application.isFocused && Input.GetKey(KeyCode.Tab))) return;
            bool locked = Blocked(rig);
            // Drawing stops when Blocked reports so for display. The separate input flag lets the
            // overlay still show while input is blocked, for example in an unfocused window.
            if (Blocked(rig, false)) return;
            acceptUiInput = !locked;
            SetupGUI();
            ArcadeActor actor = local;
            Rect screen = rig.sceneCam.pixelRect;
            // Uniform fit: scale = min(width/960, height/540), with the leftover space split
            // evenly as margins. A 2560×1080 view gives scale 2 and a 320-pixel margin on each
            // side. The top margin also converts the camera's bottom-up pixelRect to GUI's
            // top-down coordinates through Screen.height - yMax.
            float scale = Mathf.Min(screen.width / 960f, screen.height / 540f);
            float left = screen.x + (screen.width - 960f * scale) * .5f;
            float top = Screen.height - screen.yMax + (screen.height - 540f * scale) * .5f;
            Matrix4x4 oldMatrix = GUI.matrix;
            Color oldColor = GUI.color;
            try
            {
                GUI.matrix = Matrix4x4.TRS(new Vector3(left, top), Quaternion.identity, new Vector3(scale, scale, 1f));
                // The pointer is converted the same way into canvas units, flipping the bottom-up
                // y of Input.mousePosition. With scale 2, left 320 and top 0 on a 1080-high
                // screen, mouse (1280, 540) maps to (480, 270).
                Vector2 pointer = new Vector2((Input.mousePosition.x - left) / scale, (Screen.height - Input.mousePosition.y - top) / scale);
                // Phase widgets are drawn before the Clippy notice, and Clicked consumes events.
                // Without this mask, a click on the notice would first reach whatever lies
                // underneath it.
                acceptUiInput = !locked && !(actor.ClippyNotice && ClippyArea.Contains(pointer));
                switch (actor.Phase)
                {
                    case ArcadePhase.Ready:
                        Fill(new Rect(0, 0, 960, 540), Desktop);
                        Bevel(new Rect(180, 170, 600, 200), Gray);
                        Fill(new Rect(185, 175, 590, 28), Navy);
                        Label(new Rect(190, 175, 580, 28), "MICRO-GAMER - STARTING...");
                        Label(new Rect(200, 220, 560, 72), "GET READY!", large);
                        Label(new Rect(200, 302, 560, 30), "MICRO-GAMER");
                        break;
                    case ArcadePhase.Playing:
                        {
                            Vector3 mousePosition = Input.mousePosition;
                            DrawGame(actor, new Vector2((mousePosition.x - left) / scale, (Screen.height - mousePosition.y - top) / scale));
                            break;
                        }
                    case ArcadePhase.Pan:
                        TargetLabel(actor, actor.IsInteraction ? "DISCOVERED" : "NEXT TARGET");
                        break;
                    case ArcadePhase.Prompt:
                        Fill(new Rect(0, 0, 960, 540), new Color(0f, .14f, .14f, .85f));
                        Label(new Rect(80, 200, 800, 140), Microgames.Command(actor.Kind), command);
                        Label(new Rect(80, 340, 800, 36), Microgames.Controls(actor.Kind));
                        break;
                    case ArcadePhase.Deployed:
                        Fill(new Rect(474, 269, 12, 2), Color.white);
                        Fill(new Rect(479, 264, 2, 12), Color.white);
                        Label(new Rect(120, 493, 720, 30), "PRIMARY: ATTACK / INTERACT    JUMP: JUMP    SPRINT: SPRINT    SPECIAL: RETURN");
                        if (rig)
                        {
                            MonoBehaviour target = WorldInteraction.Aimed(actor, new Ray(rig.sceneCam.transform.position, rig.sceneCam.transform.forward));
                            if (target)
                            {
                                WorldInteraction.Describe(actor, target, out string name, out string action);
                                Label(new Rect(120, 435, 720, 50), (name + "\n" + action).ToUpperInvariant());
                            }
                        }
                        break;
                    case ArcadePhase.Roulette:
                        // Sends code -42 to stop the roulette.
                        if (Button(new Rect(390, 464, 180, 48), pointer, "STOP!")) ArcadeNetwork.Send(actor, -42);
                        break;
                    case ArcadePhase.Browser: DrawBrowser(actor, pointer); break;
                    case ArcadePhase.Menu: DrawActionMenu(actor, pointer); break;
                    case ArcadePhase.Offer:
                        Vector3 mouse = Input.mousePosition;
                        DrawOffer(actor, new Vector2((mouse.x - left) / scale, (Screen.height - mouse.y - top) / scale));
                        break;
                    case ArcadePhase.Won:
                        Fill(new Rect(0, 0, 960, 540), new Color(.1f, .8f, .65f, .12f));
                        Label(new Rect(180, 205, 600, 70), "SUCCESS!", large);
                        break;
                    case ArcadePhase.Lost:
                        Fill(new Rect(0, 0, 960, 540), new Color(.8f, 0f, 0f, .3f));
                        Label(new Rect(180, 205, 600, 70), actor.DamageBlocked ? "BLOCKED!" : "FAILURE!", large);
                        break;
                    case ArcadePhase.Waiting:
                        Label(new Rect(160, 380, 640, 36), actor.Exploring ? "EXPLORING" : actor.Won ? "SUCCESS HELD - FINDING ANOTHER TARGET..." : "SEARCHING THE STAGE...");
                        if (actor.Exploring) Label(new Rect(120, 420, 720, 30), "WASD: MOVE   Q/E: DOWN/UP   RIGHT-DRAG: LOOK   WHEEL: ZOOM");
                        if (actor.Exploring) Label(new Rect(180, 454, 600, 30), "CLICK AN OBJECT TO INTERACT WITHIN 60M.");
                        break;
                }
                // Boss attacks show progress as BossCompleted + 1 out of 3, during both the prompt
                // and the game itself.
                if (actor.BossAttack
                    && (actor.Phase == ArcadePhase.Prompt || actor.Phase == ArcadePhase.Playing))
                    Label(new Rect(300, 60, 360, 30), "BOSS ATTACK  " + (actor.BossCompleted + 1) + " / 3 — WIN ALL THREE");
                // The status bar's fast-forward button takes no clicks while walking deployed,
                // when the cursor is locked and hidden.
                acceptUiInput = !locked && actor.Phase != ArcadePhase.Deployed;
                DrawStatus(actor, pointer);
                acceptUiInput = !locked;
                // The notice is drawn after everything else so it sits on top, with input reopened
                // after the status bar.
                DrawClippyNotice(actor, pointer);
                Vector3 desktop = Input.mousePosition;
                // The software cursor is drawn at the mouse position in canvas units, and only
                // while the mouse is inside this camera's view. It is skipped when deployed,
                // because the cursor is locked then.
                if (actor.Phase != ArcadePhase.Deployed && screen.Contains(desktop))
                    GUI.DrawTexture(new Rect((desktop.x - left) / scale, (Screen.height - desktop.y - top) / scale, DesktopCursor.Width, DesktopCursor.Height), cursor);
            }
            finally { GUI.matrix = oldMatrix; GUI.color = oldColor; }
        }

        /// <summary>
        /// Pan-phase caption with the target name and a crosshair centred on canvas point (480,
        /// 237).
        /// </summary>
        static void TargetLabel(ArcadeActor actor, string caption)
        {
            Label(new Rect(180, 365, 600, 32), caption);
            Label(new Rect(100, 400, 760, 54), actor.TargetName.ToUpperInvariant(), large);
            Bevel(new Rect(450, 235, 60, 4), Color.white);
            Bevel(new Rect(478, 207, 4, 60), Color.white);
        }

        /// <summary>
        /// Draws the shared game window and time bar, then the board for actor.Kind, or the
        /// authored round when one is set.
        /// </summary>
        static void DrawGame(ArcadeActor actor, Vector2 pointer)
        {
            Fill(new Rect(0, 0, 960, 540), new Color(0f, .12f, .12f, .85f));
            Bevel(new Rect(130, 78, 700, 420), Gray);
            Fill(new Rect(136, 84, 688, 24), Navy);
            Label(new Rect(155, 84, 640, 24), Microgames.Title(actor.Kind));
            Fill(new Rect(136, 108, 688, 22), Gray);
            GUIStyle menu = new GUIStyle(text) { alignment = TextAnchor.MiddleLeft, fontSize = 14 };
            menu.normal.textColor = Color.black;
            Label(new Rect(149, 108, 650, 22), "Game     Options     Help", menu);
            // The time bar is Remaining/Duration clamped to 0..1, drawn across 656 pixels, and it
            // turns red below a quarter. With 3 s left of 10, the value is 0.3 and the bar is
            // 196.8 pixels wide.
            float remaining = Mathf.Clamp01(actor.Remaining / actor.Duration);
            Bevel(new Rect(150, 480, 660, 8), Color.black, true);
            Fill(new Rect(152, 482, 656 * remaining, 4), remaining < .25f ? new Color(1f, .3f, .2f) : new Color(.3f, 1f, .65f));
            bool acceptedInput = acceptUiInput;
            // A resolved game keeps drawing its final board but stops taking clicks. The outer
            // flag is put back afterwards for the status bar and notice.
            acceptUiInput &= !actor.GameResolved;
            if (actor.CustomRound != null) DrawAuthoredGame(actor, pointer);
            else switch (actor.Kind)
            {
                case MicrogameKind.Pinball: DrawPinball(actor, pointer); break;
                case MicrogameKind.StartMenu: DrawStartMenu(actor, pointer); break;
                case MicrogameKind.Paint: DrawPaint(actor, pointer); break;
                case MicrogameKind.Chips: DrawChips(actor, pointer); break;
                case MicrogameKind.Golf: DrawGolf(actor, pointer); break;
                case MicrogameKind.Blackjack: DrawBlackjack(actor, pointer); break;
                case MicrogameKind.Tut: DrawTomb(actor, pointer); break;
                case MicrogameKind.TetraVex: DrawVex(actor, pointer); break;
                case MicrogameKind.Tetris: DrawBlocks(actor, pointer); break;
                case MicrogameKind.SkiFree: DrawSki(actor, pointer); break;
                case MicrogameKind.PipeDream: DrawPipes(actor, pointer); break;
                case MicrogameKind.Rodent: DrawRodent(actor, pointer); break;
                case MicrogameKind.Minesweeper: DrawMines(actor, pointer); break;
                default: DrawTaipei(actor, pointer); break;
            }
            acceptUiInput = acceptedInput;
        }

        /// <summary>
        /// True only for a mouse-down of the given button inside rect while acceptUiInput is set.
        /// The event is consumed, so no later control in the same GUI pass reacts to the same
        /// click.
        /// </summary>
        static bool Clicked(Rect rect, Vector2 pointer, int button = 0)
        {
            if (!acceptUiInput || Event.current.type != EventType.MouseDown || Event.current.button != button
                || !rect.Contains(pointer)) return false;
            Event.current.Use(); return true;
        }
        /// <summary>
        /// Window-style button. The face lightens on hover; a disabled button gets a grey face and
        /// label and never reports a click.
        /// </summary>
        static bool Button(Rect rect, Vector2 pointer, string label, bool enabled = true)
        {
            Bevel(rect, enabled ? rect.Contains(pointer) ? new Color(.9f, .9f, .8f) : Gray : new Color(.4f, .4f, .4f));
            Color old = GUI.color; GUI.color = enabled ? Color.black : Color.gray; Label(rect, label, buttonText); GUI.color = old;
            return enabled && Clicked(rect, pointer);
        }

        /// <summary>
        /// Status bar showing integrity, the fast-forward toggle and the gold, lunar and void
        /// balances. The toggle sends -41 and has a green line under it while on.
        /// </summary>
        static void DrawStatus(ArcadeActor actor, Vector2 pointer)
        {
            Bevel(new Rect(14, 14, 290, 42), Gray);
            Fill(new Rect(19, 19, 280, 32), Navy);
            // At most 12 bars are drawn whatever the integrity, followed by the exact "current /
            // max" numbers.
            Label(new Rect(22, 19, 274, 32), "INTEGRITY  " + new string('|', Mathf.Min(actor.Integrity, 12)) + "    " + actor.Integrity + " / " + actor.MaxIntegrity);
            if (Button(new Rect(310, 14, 40, 42), pointer, ">>")) ArcadeNetwork.Send(actor, -41);
            if (actor.FastForward) Fill(new Rect(316, 48, 28, 3), new Color(0f, .6f, .2f));
            Bevel(new Rect(360, 14, 586, 42), Gray);
            Fill(new Rect(365, 19, 576, 32), Navy);
            GUIStyle small = new GUIStyle(text) { fontSize = 14 };
            Label(new Rect(368, 19, 570, 32), "GOLD  $" + actor.Money + "       LUNAR  " + actor.LunarCoins + "       VOID  " + actor.VoidCoins, small);
        }

        static void DrawActionMenu(ArcadeActor actor, Vector2 pointer)
        {
            // Choices 0..5 on the current page; a final row holds PREV/NEXT and BACK together.
            if (offerRound != actor.Round) { offerRound = actor.Round; offerPage = 0; }
            // Six choices per page: pages = (choices + 5) / 6, with a minimum of 1. Seven choices
            // give two pages, and page 2 shows one choice. Zero choices give one empty page.
            int choices = actor.OfferLabels.Length, pages = Mathf.Max(1, (choices + 5) / 6);
            offerPage = Mathf.Clamp(offerPage, 0, pages - 1);
            int shown = Mathf.Min(6, choices - offerPage * 6);
            // The bottom navigation row is reserved when there are several pages or when a
            // sub-page needs BACK.
            bool navigation = pages > 1 || actor.MenuPage != ActionPage.Main;
            float height = ActionRules.ChoiceHeight(shown, 2, 42, 52, navigation), top = ActionRules.ChoiceTop(height), bottom = top + height;
            Bevel(new Rect(145, top, 670, height), Gray);
            Fill(new Rect(151, top + 6, 658, 28), Navy);
            Label(new Rect(160, top + 6, 640, 28), actor.TargetName);
            for (int i = 0; i < shown; i++)
            {
                int option = offerPage * 6 + i;
                // Two columns 320 apart and rows 52 apart: choice i sits in column i % 2, row i /
                // 2.
                if (Button(new Rect(160 + i % 2 * 320, top + 42 + i / 2 * 52, 310, 44), pointer,
                    actor.OfferLabels[option].ToUpperInvariant(), actor.OfferEnabled[option]))
                {
                    // A choice is sent as -100 minus its index across all pages, so choice 7 sends
                    // -107. The return ends drawing for this pass.
                    ArcadeNetwork.Send(actor, -100 - option); return;
                }
            }
            if (pages > 1)
            {
                if (Button(new Rect(160, bottom - 40, 110, 30), pointer, "< PREV", offerPage > 0)) offerPage--;
                if (Button(new Rect(280, bottom - 40, 110, 30), pointer, "NEXT >", offerPage < pages - 1)) offerPage++;
                GameText(new Rect(400, bottom - 40, 100, 30), (offerPage + 1) + " / " + pages);
            }
            // BACK sends -11, the same code that CONTINUE uses in the offer and shop windows.
            if (actor.MenuPage != ActionPage.Main && Button(new Rect(590, bottom - 40, 210, 30), pointer, "BACK"))
                ArcadeNetwork.Send(actor, -11);
        }

        /// <summary>
        /// Starts the death fade for an actor this client has authority over or that is the bound
        /// actor. The instance id prevents a second fade for the same actor, and nothing happens
        /// outside a run.
        /// </summary>
        internal static void NotifyDeath(ArcadeActor actor)
        {
            if (!actor.hasAuthority && local != actor) return;
            if (!Run.instance || deathBody == actor.GetInstanceID()) return;
            deathBody = actor.GetInstanceID(); deathAt = Time.unscaledTime;
        }

        static bool DrawDeath()
        {
            float elapsed = Time.unscaledTime - deathAt;
            // Draws the "bsod" image over the whole screen, fading from opaque to clear over one
            // second of unscaled time, and returns true meanwhile.
            if (elapsed < 0f || elapsed >= 1f) return false;
            Color old = GUI.color; GUI.color = new Color(1, 1, 1, 1 - elapsed);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), DiskArt.Get("bsod"), ScaleMode.StretchToFill);
            GUI.color = old; return true;
        }

        /// <summary>
        /// Offer window for the current target. Shops go to DrawKeeperShop. Otherwise it shows up
        /// to six choices per page in three columns, or, unless IsAlly, a single INTERACT/PROGRESS
        /// button sending -10 when there are no choices. The countdown and CONTINUE (-11) follow.
        /// </summary>
        static void DrawOffer(ArcadeActor actor, Vector2 pointer)
        {
            if (actor.IsShop) { DrawKeeperShop(actor, pointer); return; }
            if (offerRound != actor.Round) { offerRound = actor.Round; offerPage = 0; }
            int choices = actor.OfferLabels.Length;
            int pages = Mathf.Max(1, (choices + 5) / 6);
            offerPage = Mathf.Clamp(offerPage, 0, pages - 1);
            int onScreen = Mathf.Min(6, choices - offerPage * 6);
            // The window height is computed for at least one row, so an empty choice list still
            // leaves room for the single interact button.
            float height = ActionRules.ChoiceHeight(Mathf.Max(1, onScreen), 3, 96f, 56f, true), top = ActionRules.ChoiceTop(height), bottom = top + height;
            Bevel(new Rect(170f, top, 620, height), Gray);
            Fill(new Rect(176f, top + 6f, 608f, 28f), Navy);
            Label(new Rect(180f, top + 6f, 600f, 28f), actor.IsProgress ? "PROGRESS?" : actor.IsAlly ? "SUPPORT PLAYER" : "INTERACT?");
            GUIStyle target = new GUIStyle(text) { fontSize = 18, wordWrap = true };
            target.normal.textColor = Color.black;
            Label(new Rect(185, top + 36, 590, 28), actor.TargetName.ToUpperInvariant(), target);
            GUIStyle context = new GUIStyle(target) { fontSize = 12 };
            Label(new Rect(185, top + 64, 590, 28), actor.OfferContext.ToUpperInvariant(), context);
            if (choices > 0)
            {
                for (int i = 0; i < onScreen; i++)
                {
                    int option = offerPage * 6 + i;
                    Rect choice = new Rect(185 + i % 3 * 195, top + 96 + i / 3 * 56, 190, 48);
                    // In gift menus the button caption is left empty, and the item icon and a
                    // smaller name are drawn over the button.
                    if (Button(choice, pointer, actor.GiftMenu ? "" : actor.OfferLabels[option].ToUpperInvariant(),
                               actor.OfferEnabled[option]))
                    { ArcadeNetwork.Send(actor, -100 - option); return; }
                    // Only indexes covered by OfferIcons get an icon and name; any others show an
                    // empty button.
                    if (actor.GiftMenu && option < actor.OfferIcons.Length)
                    {
                        var item = ItemCatalog.GetItemDef((ItemIndex)actor.OfferIcons[option]);
                        NativeItemIcons.Draw(new Rect(choice.x + 2, choice.y + 3, 40, 40), item);
                        GUIStyle name = new GUIStyle(buttonText) { fontSize = 12 };
                        name.normal.textColor = Color.black;
                        Label(new Rect(choice.x + 44, choice.y, choice.width - 44, choice.height), actor.OfferLabels[option].ToUpperInvariant(), name);
                    }
                }
                if (pages > 1)
                {
                    if (Button(new Rect(185f, bottom - 40, 100f, 30), pointer, "< PREV", offerPage > 0)) offerPage--;
                    if (Button(new Rect(295f, bottom - 40, 100f, 30), pointer, "NEXT >", offerPage < pages - 1)) offerPage++;
                }
            }
            else if (!actor.IsAlly && Button(new Rect(225, top + 96, 510, 48), pointer,
                                              actor.IsProgress ? "PROGRESS" : "INTERACT", actor.CanInteract))
                ArcadeNetwork.Send(actor, -10);
            // Remaining time is rounded up, so 0.2 s shows as "1s".
            GameText(new Rect(400, bottom - 40, 100, 30), Mathf.CeilToInt(actor.Remaining) + "s", 12);
            if (Button(new Rect(535f, bottom - 40f, 240f, 30f), pointer, "CONTINUE"))
                ArcadeNetwork.Send(actor, -11);
        }

        /// <summary>
        /// Shop window with a keeper portrait, speech text and one button per offer. The keeper
        /// decides the text: Clippy's fixed dialogue, garbled text for the corrupted keeper, or the
        /// current voice line. When no voice component exists, the first BonziLines line is used.
        /// </summary>
        static void DrawKeeperShop(ArcadeActor actor, Vector2 pointer)
        {
            // The garble seed changes with the round and eight times a second. The text therefore
            // flickers, but stays the same within each eighth of a second.
            string message = actor.ShopKeeper == ShopRules.Clippy ? ShopRules.ClippyDialogue
                : actor.ShopKeeper == ShopRules.Corrupted ? ShopRules.Garble((int)actor.Round * 2213 + Mathf.FloorToInt(Time.unscaledTime * 8f))
                : bonziVoice ? bonziVoice.Message : BonziLines.At(0).Text;
            // Speech is at least 66 high, and taller text pushes the item buttons down.
            float textHeight = Mathf.Max(66, MenuFont.Height(message, 340f, 14));
            float top = 44 + textHeight;
            // The keeper's head, speech and every item share one window, sized to its content.
            float height = top + 56 + actor.OfferLabels.Length * 50, winTop = 530f - height;
            Bevel(new Rect(170f, winTop, 620f, height), Gray);
            Fill(new Rect(176f, winTop + 6, 608f, 30), Navy);
            Label(new Rect(180f, winTop + 6, 600f, 30), actor.TargetName.ToUpperInvariant() + (actor.ShopFromBrowser ? " - DEBIT $" + actor.Debit : ""));
            // Portrait frames advance five times a second through eight frames.
            int animation = Mathf.FloorToInt(Time.unscaledTime * 5f) % 8;
            if (actor.ShopKeeper == ShopRules.Clippy) ClippyPortrait.Draw(new Rect(200, winTop + 44, 200, 108));
            else if (actor.ShopKeeper == ShopRules.Corrupted)
            {
                // The corrupted portrait is cut into eight strips 18.75 high. Each strip is
                // shifted by a random -15..15 pixels, tinted in a three-colour cycle, and taken
                // from a frame offset by i / 3. The jitter seed changes twelve times a second.
                System.Random random = new System.Random((int)actor.Round * 6151 + Mathf.FloorToInt(Time.unscaledTime * 12f));
                Color oldColor = GUI.color;
                try
                {
                    for (int i = 0; i < 8; i++)
                    {
                        GUI.color = i % 3 == 0 ? new Color(1f, .2f, .8f, .9f) : i % 3 == 1 ? new Color(.2f, 1f, .8f, .9f) : Color.white;
                        // Strip i copies source rows i·20 to i·20 + 20 of its frame.
                        ArtRegion(new Rect(200 + random.Next(-15, 16), winTop + 44 + i * 18.75f, 200, 18.75f), "bonzi_" + ((animation + (i / 3)) % 8), new Rect(0, i * 20, 200, 20));
                    }
                }
                finally { GUI.color = oldColor; }
            }
            else DiskArt.Draw(new Rect(200, winTop + 44, 200, 150), "bonzi_" + animation);
            GUIStyle speech = new GUIStyle(text) { fontSize = 14, wordWrap = true };
            speech.normal.textColor = Color.black;
            Label(new Rect(415, winTop + 38, 340, textHeight), message, speech);
            if (actor.ShopKeeper == ShopRules.Clippy) GameText(new Rect(200, winTop + height - 64, 200, 20), actor.OfferContext, 12);
            // Offer i sends -100 - i, and the return stops the pass after a purchase click.
            for (int i = 0; i < actor.OfferLabels.Length; i++)
                if (Button(new Rect(420, winTop + top + i * 50, 335, 44), pointer,
                           actor.OfferLabels[i], actor.OfferEnabled[i]))
                { ArcadeNetwork.Send(actor, -100 - i); return; }
            if (Button(new Rect(450, winTop + height - 42, 275, 32), pointer, "CONTINUE"))
                ArcadeNetwork.Send(actor, -11);
            GameText(new Rect(200, winTop + height - 32, 200, 25), Mathf.CeilToInt(actor.Remaining) + "s", 14);
        }

        /// <summary>
        /// Fades in the Clippy notice over half a second each time NoticeId changes. Clicking the
        /// bubble's hotspot sends -30 once opacity is past half, and the small X sends -31.
        /// </summary>
        static void DrawClippyNotice(ArcadeActor actor, Vector2 pointer)
        {
            if (!actor.ClippyNotice) return;
            if (shownNotice != actor.NoticeId) { shownNotice = actor.NoticeId; noticeAt = Time.unscaledTime; }
            float opacity = Mathf.Clamp01((Time.unscaledTime - noticeAt) / .5f);
            Color oldColor = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, opacity);
            ClippyPortrait.Draw(new Rect(3, 382, 140, 140));
            DiskArt.Draw(new Rect(14, 306, 140, 89.2f), "clippy_bubble");
            GUIStyle message = new GUIStyle(text) { fontSize = 9, wordWrap = true };
            message.normal.textColor = Color.black;
            // The question depends on how many games are hidden. Below HideCapacity it offers to
            // file the last game away; at capacity it offers to replace the oldest hidden game, or
            // the only one.
            Label(new Rect(22, 311, 121, 43), actor.HiddenCount < actor.HideCapacity ? "Want me to file that last micro-game away?"
                : actor.HiddenCount > 1 ? "Want me to replace your oldest hidden micro-game?" : "Want me to replace your hidden micro-game?", message);
            GUI.color = oldColor;
            if (opacity > .5f && Clicked(new Rect(54.4f, 364.8f, 58.4f, 20.8f), pointer)) ArcadeNetwork.Send(actor, -30);
            if (Button(new Rect(141, 309, 10, 10), pointer, "X")) ArcadeNetwork.Send(actor, -31);
        }

        /// <summary>
        /// Black text at the given size, for the light game and page backgrounds.
        /// </summary>
        static void GameText(Rect rect, string value, int size = 16)
        {
            GUIStyle gameText = new GUIStyle(text) { fontSize = size };
            gameText.normal.textColor = Color.black;
            Label(rect, value, gameText);
        }

        /// <summary>
        /// Decorative tile pyramid plus a row of playable tiles 64 pixels apart. Clicking tile i
        /// sends i.
        /// </summary>
        static void DrawTaipei(ArcadeActor actor, Vector2 pointer)
        {
            Fill(new Rect(140, 130, 680, 344), new Color(0f, .5f, 0f));
            for (int row = 0; row < 6; row++)
            {
                // Rows hold 8, 10, 12, 12, 10 and 8 tiles, each row centred on x = 480 at 38
                // pixels per tile.
                int columns = row == 0 || row == 5 ? 8 : row == 1 || row == 4 ? 10 : 12;
                for (int column = 0; column < columns; column++)
                {
                    Rect rect = new Rect(480 - columns * 19 + column * 38, 151 + row * 34, 38, 38);
                    Color old = GUI.color; GUI.color = new Color(.55f, .65f, .55f);
                    // Background tiles take art 1..42 from their position and the seed. For column
                    // 0, row 0 and GameSeed 5, (0 + 0 + 5 + 42) % 42 + 1 gives "tp_6".
                    DiskArt.Draw(rect, "tp_" + ((column + row * 11 + actor.GameSeed % 17 + 42) % 42 + 1)); GUI.color = old;
                }
            }
            for (int i = 0; i < actor.Tiles.Length; i++)
            {
                // After a win, the selected tile and the committed choice are no longer drawn.
                if (actor.GameResolved && actor.Won && (i == actor.Selected || i == actor.CommittedChoice)) continue;
                Rect rect = new Rect(288 + i * 64, 381, 58, 58);
                // Tiles that MatchBoard does not report as free are drawn dimmed, but Clicked
                // still accepts them.
                bool free = MatchBoard.IsFree(i);
                if (actor.Selected == i) Fill(new Rect(rect.x - 3, rect.y - 3, rect.width + 6, rect.height + 6), Color.yellow);
                Color old = GUI.color; GUI.color = free ? Color.white : new Color(.4f, .5f, .4f);
                DiskArt.Draw(rect, "tp_" + (actor.Tiles[i] + 1)); GUI.color = old;
                if (Clicked(rect, pointer)) ArcadeNetwork.Send(actor, i);
            }
        }

        /// <summary>
        /// Seven-row pyramid where row r holds r + 1 cards centred on x = 480. Only bottom-row
        /// columns 0, 3 and 6 are live; they stand for Tomb.Cards indexes 3, 4 and 5, and a click
        /// sends that index.
        /// </summary>
        static void DrawTomb(ArcadeActor actor, Vector2 pointer)
        {
            if (actor.Tomb == null) return;
            Fill(new Rect(140, 130, 680, 344), new Color(0f, .5f, 0f));
            DiskArt.Draw(new Rect(240, 142, 480, 318), "tutstomb_1");
            DiskArt.Draw(new Rect(165, 376, 45, 61), "cards_54");
            DiskArt.Draw(new Rect(219, 376, 45, 61), "cards_54");
            for (int row = 0; row < 7; row++)
                for (int column = 0; column <= row; column++)
                {
                    Rect rect = new Rect(480 - (row + 1) * 24 + column * 48, 144 + row * 37, 45, 61);
                    int free = row != 6 ? -1 : column == 0 ? 3 : column == 3 ? 4 : column == 6 ? 5 : -1;
                    if (free >= 0 && actor.GameResolved && actor.Won
                        && (free == actor.Selected || free == actor.CommittedChoice)) continue;
                    if (free >= 0 && actor.Selected == free)
                        Fill(new Rect(rect.x - 3, rect.y - 3, 51, 67), Color.yellow);
                    // Every other position uses "cards_54" art, as do the two piles at the lower
                    // left.
                    DiskArt.Draw(rect, free < 0 ? "cards_54" : "cards_" + actor.Tomb.Cards[free]);
                    if (free >= 0 && Clicked(rect, pointer)) ArcadeNetwork.Send(actor, free);
                }
        }

        /// <summary>
        /// Draws a tile with values[0..3] on its top, right, bottom and left edges, framed in
        /// yellow when hover is set.
        /// </summary>
        static void VexTile(Rect rect, int[] values, bool hover = false)
        {
            if (hover) Fill(new Rect(rect.x - 2, rect.y - 2, rect.width + 4, rect.height + 4), Color.yellow);
            DiskArt.Draw(rect, "tetravex_13");
            float half = rect.width / 2f;
            Rect[] labels = { new Rect(rect.x + half - 12, rect.y + 2, 24, 23), new Rect(rect.xMax - 25, rect.y + half - 11, 24, 23),
                              new Rect(rect.x + half - 12, rect.yMax - 25, 24, 23), new Rect(rect.x + 1, rect.y + half - 11, 24, 23) };
            for (int side = 0; side < 4; side++) GameText(labels[side], values[side].ToString(), 18);
        }

        /// <summary>
        /// Three-by-three board with one missing cell. The cell shows "?" until a committed choice
        /// fills it after resolution. Only the first three of the nine slots on the right are real
        /// choices, and clicking choice c sends c. The other six are dimmed filler tiles.
        /// </summary>
        static void DrawVex(ArcadeActor actor, Vector2 pointer)
        {
            if (actor.Vex == null) return;
            Fill(new Rect(140, 130, 680, 344), Gray);
            for (int cell = 0; cell < 9; cell++)
            {
                Rect rect = new Rect(215 + cell % 3 * 68, 181 + cell / 3 * 68, 66, 66);
                if (cell == actor.Vex.Missing && actor.GameResolved && actor.CommittedChoice >= 0
                    && actor.CommittedChoice < 3)
                    VexTile(rect, actor.Vex.Choices[actor.CommittedChoice], true);
                else if (cell == actor.Vex.Missing)
                {
                    Fill(new Rect(rect.x - 3, rect.y - 3, rect.width + 6, rect.height + 6), new Color(.25f, .6f, 1f));
                    DiskArt.Draw(rect, "tetravex_14"); GameText(rect, "?", 30);
                }
                else VexTile(rect, actor.Vex.Fixed[cell]);
            }
            Fill(new Rect(454, 165, 2, 235), Color.gray);
            for (int choice = 0; choice < 9; choice++)
            {
                Rect rect = new Rect(505 + choice % 3 * 68, 181 + choice / 3 * 68, 66, 66);
                if (choice < 3)
                {
                    VexTile(rect, actor.Vex.Choices[choice], rect.Contains(pointer));
                    if (Clicked(rect, pointer)) ArcadeNetwork.Send(actor, choice);
                }
                else { Color old = GUI.color; GUI.color = new Color(.6f, .6f, .6f); VexTile(rect, new[] { 1, 2, 3, 4 }); GUI.color = old; }
            }
        }

        /// <summary>
        /// Block cell with a 1-pixel black border and a bevelled face in one of seven colours,
        /// chosen by shape % 7.
        /// </summary>
        static void BlockSprite(Rect rect, int shape)
        {
            Fill(rect, Color.black);
            Bevel(new Rect(rect.x + 1, rect.y + 1, rect.width - 1, rect.height - 1), BlockColors[shape % 7]);
        }

        /// <summary>
        /// Board of 14-pixel cells starting at (410, 151). Settled cells are coloured by the
        /// diagonal pattern (x + y) % 7, not by the piece that left them. The statistics, score and
        /// level texts are fixed.
        /// </summary>
        static void DrawBlocks(ArcadeActor actor, Vector2 pointer)
        {
            if (actor.Blocks == null) return;
            Fill(new Rect(140, 130, 680, 344), Gray);
            Rect board = new Rect(410, 151, 140, 280);
            Bevel(new Rect(board.x - 4, board.y - 4, board.width + 8, board.height + 8), Color.black, true);
            for (int x = 0; x < BlockBoard.Width; x++)
                for (int y = 0; y < BlockBoard.Height; y++)
                    if (actor.Blocks.Filled[x, y]) BlockSprite(new Rect(board.x + x * 14, board.y + y * 14, 14, 14), (x + y) % 7);
            FallingBlock piece = actor.Falling;
            foreach (BlockCell cell in actor.Blocks.Piece(piece.Rotation))
            {
                int x = piece.Column + cell.X, y = piece.Row + cell.Y;
                // Cells of the falling piece that are still above the board (negative row) are
                // skipped.
                if (y >= 0) BlockSprite(new Rect(board.x + x * 14, board.y + y * 14, 14, 14), actor.Blocks.Shape);
            }
            Bevel(new Rect(200, 150, 175, 285), Gray, true);
            GameText(new Rect(208, 155, 159, 26), "Statistics", 16);
            for (int shape = 0; shape < 7; shape++)
            {
                foreach (BlockCell cell in BlockBoard.Preview(shape)) BlockSprite(new Rect(220 + cell.X * 11, 191 + shape * 33 + cell.Y * 11, 11, 11), shape);
                GameText(new Rect(300, 189 + shape * 33, 58, 25), "000", 16);
            }
            foreach (Rect panel in new[] { new Rect(590, 150, 160, 65), new Rect(590, 225, 160, 65), new Rect(590, 300, 160, 116) }) Bevel(panel, Gray, true);
            GameText(new Rect(595, 154, 150, 25), "Score", 16); GameText(new Rect(595, 179, 150, 27), "000000", 20);
            GameText(new Rect(595, 229, 150, 25), "Lines       Level", 16); GameText(new Rect(595, 254, 150, 27), "000          01", 20);
            GameText(new Rect(595, 305, 150, 24), "Next", 16);
            // The "Next" preview shows shape (Shape + 1) % 7.
            foreach (BlockCell cell in BlockBoard.Preview((actor.Blocks.Shape + 1) % 7)) BlockSprite(new Rect(635 + cell.X * 18, 342 + cell.Y * 18, 18, 18), (actor.Blocks.Shape + 1) % 7);
            if (!actor.GameResolved) GameText(new Rect(185, 443, 590, 24), "A / D  Move       Q / E  Rotate       S  Soft drop       W  Drop", 14);
        }

        /// <summary>
        /// Draws the slope from a progress value derived from elapsed time. Once the game is
        /// resolved, elapsed is frozen at ResolvedElapsed, so the picture stops where the game
        /// ended.
        /// </summary>
        static void DrawSki(ArcadeActor actor, Vector2 pointer)
        {
            if (actor.Ski == null) return;
            SkiBoard board = actor.Ski;
            float elapsed = actor.GameResolved ? actor.ResolvedElapsed : actor.Duration - actor.Remaining;
            float progress = DifficultyRules.SkiProgress(elapsed, actor.Duration, actor.GameSpeed);
            Fill(new Rect(140, 130, 680, 344), Color.white);
            DiskArt.Draw(new Rect(156, 142, 168, 88), "ski_53");
            GameText(new Rect(640, 145, 165, 26), "Distance  " + Mathf.FloorToInt(progress * 200) + " m", 14);
            for (int i = 0; i < 14; i++)
            {
                float x = i % 2 == 0 ? 335 : 622;
                // Fourteen side markers alternate between x 335 and x 622 and scroll with
                // progress, wrapping every 280 pixels.
                float y = 145 + Mathf.Repeat(i * 41 + progress * 350, 280);
                DiskArt.Draw(new Rect(x, y, 24, 48), "ski_50");
            }
            // Obstacles already passed are skipped, except that after a loss the obstacle that was
            // hit stays drawn.
            for (int index = Mathf.Max(0, board.Passed - (actor.GameResolved && !actor.Won ? 1 : 0)); index < board.Blocked.Length; index++)
            {
                // Each obstacle is placed by how far its crossing lies ahead of progress, at 650
                // pixels per unit, with the player row at y 387. Only obstacles with y between 191
                // and 440 are drawn.
                float y = 387 - (SkiBoard.CrossingProgress(index) - progress) * 650;
                if (y > 191 && y < 440) DiskArt.Draw(new Rect(380 + board.Blocked[index] * 80, y - 36, 32, 64), "ski_51");
            }
            // Lanes are 80 pixels apart, starting at x 380. After a loss the player shows the
            // half-height "ski_12" sprite.
            DiskArt.Draw(new Rect(380 + board.Lane * 80, 375, 32, actor.GameResolved && !actor.Won ? 32 : 64), actor.GameResolved && !actor.Won ? "ski_12" : "ski_4");
            if (actor.GameResolved && actor.Won) GameText(new Rect(380, 300, 260, 35), "FINISH!", 26);
            // Clicking any other lane sends one step toward it: 1 when it lies to the right and 0
            // when it lies to the left, matching the keyboard codes in Tick.
            for (int lane = 0; lane < 3; lane++)
                if (Clicked(new Rect(356 + lane * 80, 180, 80, 260), pointer) && lane != board.Lane) ArcadeNetwork.Send(actor, lane >= board.Lane ? 1 : 0);
            GameText(new Rect(160, 438, 640, 28), "A / D   Ski left / right", 14);
        }

        /// <summary>
        /// Maps a pipe connection mask to its sprite number. Any unlisted mask falls back to 120.
        /// </summary>
        static int PipeResource(int mask) => mask switch
        { 10 => 123, 5 => 124, 3 => 126, 6 => 128, 12 => 127, 9 => 125, _ => 120 };
        static void PipeTile(Rect rect, int mask) => DiskArt.Draw(rect, "pipe_" + PipeResource(mask));

        /// <summary>
        /// Grid of pipe cells with one gap at board.Missing. A committed piece fills the gap once
        /// the game is resolved; otherwise it shows "?". Clicking piece c sends c.
        /// </summary>
        static void DrawPipes(ArcadeActor actor, Vector2 pointer)
        {
            if (actor.Pipes == null) return;
            Fill(new Rect(140, 130, 680, 344), new Color(.5f, 0f, .5f));
            Bevel(new Rect(208, 147, 267, 267), Gray, true);
            PipeBoard board = actor.Pipes;
            for (int y = 0; y < PipeBoard.Height; y++)
                for (int x = 0; x < PipeBoard.Width; x++)
                    PipeTile(new Rect(212 + x * 37, 151 + y * 37, 37, 37), board.Cells[x + y * PipeBoard.Width]);
            // Missing is a row-major index, like Cells: column Missing % Width, row Missing /
            // Width.
            Rect missing = new Rect(212 + board.Missing % PipeBoard.Width * 37, 151 + board.Missing / PipeBoard.Width * 37, 37, 37);
            if (actor.GameResolved && actor.CommittedChoice >= 0 && actor.CommittedChoice < PipeBoard.Pieces.Length) PipeTile(missing, PipeBoard.Pieces[actor.CommittedChoice]);
            else { Bevel(missing, Gray, true); GameText(missing, "?", 28); }
            Bevel(new Rect(525, 147, 225, 267), Gray);
            GameText(new Rect(530, 153, 215, 27), "Next Pieces", 16);
            for (int choice = 0; choice < PipeBoard.Pieces.Length; choice++)
            {
                Rect rect = new Rect(546 + choice % 2 * 96, 190 + choice / 2 * 67, 55, 55);
                PipeTile(rect, PipeBoard.Pieces[choice]);
                if (rect.Contains(pointer)) Bevel(new Rect(rect.x, rect.yMax - 2, rect.width, 2), Color.yellow);
                if (Clicked(rect, pointer)) ArcadeNetwork.Send(actor, choice);
            }
            GameText(new Rect(207, 425, 268, 28), "Level 1     Score 0000", 16);
        }

        /// <summary>
        /// Draws part of a texture, with the source given in pixels from the top-left. UV space
        /// starts at the bottom-left, so v = 1 - yMax / height. For a 200×160 texture, source (0,
        /// 20, 200, 20) gives UV (0, 0.75, 1, 0.125).
        /// </summary>
        static void ArtRegion(Rect destination, string name, Rect source)
        {
            Texture2D art = DiskArt.Get(name);
            GUI.DrawTextureWithTexCoords(destination, art, new Rect(source.x / art.width, 1f - source.yMax / art.height, source.width / art.width, source.height / art.height));
        }

        /// <summary>
        /// Desktop picture, with the menu drawn over it while board.Open. Clicking the hotspot
        /// sized from StartMenuLayout's desktop dimensions sends 0, and menu row i sends i + 1. The
        /// row at board.Target carries the game entry, and a win shows the launch dialog.
        /// </summary>
        static void DrawStartMenu(ArcadeActor actor, Vector2 pointer)
        {
            StartMenuBoard board = actor.StartMenu;
            Rect desktop = new Rect(160, 132, 640, 336);
            DiskArt.Draw(desktop, "Windows98");
            float scaleX = StartMenuLayout.ScaleX(desktop.width), scaleY = StartMenuLayout.ScaleY(desktop.height),
                  top = StartMenuLayout.Top(desktop.y, desktop.height);
            // Converts menu layout units into canvas pixels using StartMenuLayout's scale and top
            // offset.
            Rect MenuRect(float x, float y, float width, float height) => new Rect(
                desktop.x + x * scaleX, top + y * scaleY, width * scaleX, height * scaleY);
            if (board.Open)
            {
                ArtRegion(MenuRect(0, 0, StartMenuLayout.MenuWidth, StartMenuLayout.MenuHeight), "startbuttonnormal", new Rect(0, 0, 189, 444));
                for (int i = 0; i < StartMenuBoard.Slots; i++)
                {
                    Rect row = MenuRect(25, StartMenuLayout.SlotY(i), 162, 35);
                    if (i == board.Target)
                    {
                        Fill(row, Gray);
                        ArtRegion(MenuRect(27, StartMenuLayout.SlotY(i) + 1, 30, 32), "startbuttonror2", new Rect(31, 118 + i * 35, 32, 32));
                        GUIStyle target = new GUIStyle(text) { fontSize = 8, alignment = TextAnchor.MiddleLeft };
                        target.normal.textColor = Color.black;
                        Label(MenuRect(61, StartMenuLayout.SlotY(i), 126, 35), "Risk of Rain 2", target);
                    }
                    if (row.Contains(pointer)) Bevel(new Rect(row.x, row.yMax - 1, row.width, 1), Color.yellow);
                    if (Clicked(row, pointer)) ArcadeNetwork.Send(actor, i + 1);
                }
            }
            if (Clicked(new Rect(desktop.x, desktop.y + 464 * desktop.height / StartMenuLayout.DesktopHeight, 36 * desktop.width / StartMenuLayout.DesktopWidth, 16 * desktop.height / StartMenuLayout.DesktopHeight), pointer))
                ArcadeNetwork.Send(actor, 0);
            if (actor.GameResolved && actor.Won)
            {
                Bevel(new Rect(345, 230, 390, 150), Gray);
                Fill(new Rect(350, 235, 380, 24), Navy);
                Label(new Rect(355, 235, 370, 24), "Risk of Rain 2");
                GameText(new Rect(360, 280, 360, 60), "Launching Risk of Rain 2...", 20);
            }
        }

        /// <summary>
        /// Paint window. Clicks send 0 and 1 for the two tool hotspots, 10 + index for palette
        /// swatches and 2 for the canvas. The canvas shows the target colour's name until Fill is
        /// set, then shows the filled colour.
        /// </summary>
        static void DrawPaint(ArcadeActor actor, Vector2 pointer)
        {
            // Layout coordinates keep x but squeeze y and height to 78 percent.
            Rect Map(float x, float y, float width, float height) => new Rect(180 + x, 132 + y * 0.78f, width, height * 0.78f);
            // Colours are packed 0xRRGGBB integers, so 0xFF8000 becomes (1, 0.502, 0).
            Color Ink(int index) { int color = PaintBoard.Colors[index]; return new Color((color >> 16 & 255) / 255f, (color >> 8 & 255) / 255f, (color & 255) / 255f); }
            PaintBoard board = actor.Paint;
            DiskArt.Draw(new Rect(180, 132, 600, 331.5f), board.Bucket ? "mspaint98Bucket" : "mspaint98Pencil");
            Rect canvas = Map(57f, 40f, 533f, 303f);
            Fill(canvas, board.Fill < 0 ? Color.white : Ink(board.Fill));
            if (board.Fill < 0)
            {
                GUIStyle word = new GUIStyle(large) { fontSize = 52 };
                word.normal.textColor = Ink(board.Target);
                Label(canvas, PaintBoard.Names[board.Target], word);
            }
            if (Clicked(Map(27f, 59f, 21f, 23f), pointer)) ArcadeNetwork.Send(actor, 0);
            if (Clicked(Map(5f, 106f, 21f, 23f), pointer)) ArcadeNetwork.Send(actor, 1);
            for (int color = 0; color < PaintBoard.Colors.Length; color++)
                if (Clicked(Map(61f + color * 15f, 379, 14, 15), pointer)) ArcadeNetwork.Send(actor, 10 + color);
            if (board.Selected >= 0) Fill(Map(5, 369, 13, 13), Ink(board.Selected));
            if (Clicked(canvas, pointer)) ArcadeNetwork.Send(actor, 2);
        }

        /// <summary>
        /// Table with ball and flippers. The ball's X and Y are fractions of the table size, and
        /// the on-screen buttons send 1 and 2 like the flipper keys.
        /// </summary>
        static void DrawPinball(ArcadeActor actor, Vector2 pointer)
        {
            PinballBoard board = actor.Pinball;
            Rect table = new Rect(220, 132, 282, 331);
            void Flipper(bool left)
            {
                float x = table.x + (left ? .27f : .73f) * table.width, y = table.y + .90f * table.height;
                string sprite = left ? board.Left > 0f ? "pinball_left_up" : "pinball_left_rest"
                    : board.Right > 0f ? "pinball_right_up" : "pinball_right_rest";
                DiskArt.Draw(new Rect(x - (left ? 64 : 63), y - 48, 128, 96), sprite);
            }
            DiskArt.Draw(table, "pinball_table");
            DiskArt.Draw(new Rect(530f, 139f, 204f, 181f), "pinball_display");
            Fill(new Rect(541f, 330f, 184f, 47f), Color.black);
            Label(new Rect(541f, 330f, 184f, 47f), board.Outcome == 0 ? "TIME YOUR FLIP" : "");
            // The ball is no longer drawn once Y passes 1, below the table.
            if (board.Y <= 1f) DiskArt.Draw(new Rect(table.x + board.X * table.width - 6f,
                                                      table.y + board.Y * table.height - 6f, 12f, 12f), "pinball_ball");
            Flipper(true); Flipper(false);
            if (Button(new Rect(535, 392, 90, 47), pointer, "A / Q")) ArcadeNetwork.Send(actor, 1);
            if (Button(new Rect(635, 392, 90, 47), pointer, "D / E")) ArcadeNetwork.Send(actor, 2);
        }

        /// <summary>
        /// 14×12 floor grid in which the 6×5 block starting at column 4, row 3 is the live board.
        /// The ring around it, out to columns 2..11 and rows 2..9, is filled with decorative boxes.
        /// The four buttons send 0..3, like W, D/E, S and A/Q in Tick.
        /// </summary>
        static void DrawRodent(ArcadeActor actor, Vector2 pointer)
        {
            if (actor.Rodent == null) return;
            RodentBoard board = actor.Rodent;
            Fill(new Rect(140, 130, 680, 344), Gray);
            Bevel(new Rect(210, 143, 355, 322), Gray, true);
            for (int x = 0; x < 14; x++)
                for (int y = 0; y < 12; y++)
                {
                    Rect rect = new Rect(220 + x * 24, 164 + y * 24, 24, 24);
                    DiskArt.Draw(rect, "rodent_floor");
                    if (x < 4 || x > 9 || y < 3 || y > 7) { if (x > 1 && x < 12 && y > 1 && y < 10) DiskArt.Draw(rect, "rodent_box"); }
                    else
                    {
                        int tileX = x - 4, tileY = y - 3;
                        if (board.Walls[tileX, tileY]) DiskArt.Draw(rect, "rodent_wall");
                        if (tileX == board.BoxX && tileY == board.BoxY) DiskArt.Draw(rect, "rodent_box");
                        if (tileX == board.CatX && tileY == board.CatY) DiskArt.Draw(rect, actor.GameResolved && actor.Won ? "rodent_trapped" : "rodent_cat");
                        if (tileX == board.X && tileY == board.Y) DiskArt.Draw(rect, "rodent_mouse");
                    }
                }
            GameText(new Rect(580, 154, 200, 27), "Score       0000", 16); GameText(new Rect(580, 187, 200, 27), "Level       1", 16);
            string[] labels = { "W", "D / E", "S", "A / Q" };
            Rect[] rects = { new Rect(650, 255, 60, 36), new Rect(695, 296, 70, 36), new Rect(650, 337, 60, 36), new Rect(595, 296, 80, 36) };
            for (int action = 0; action < 4; action++) if (Button(rects[action], pointer, labels[action])) ArcadeNetwork.Send(actor, action);
        }

        /// <summary>
        /// Three-digit counter. The number is clamped to 0..999, and digit d is drawn as
        /// "mine_digit_" + (11 - d), so 0 uses 11 and 7 uses 4.
        /// </summary>
        static void MineCounter(Rect rect, int number)
        {
            number = Mathf.Clamp(number, 0, 999);
            string digits = number.ToString("D3");
            for (int digit = 0; digit < 3; digit++) DiskArt.Draw(new Rect(rect.x + digit * rect.width / 3, rect.y, rect.width / 3, rect.height), "mine_digit_" + ((11 - (digits[digit] - '0'))));
        }

        /// <summary>
        /// 30-pixel tiles in row-major order, where a click sends the cell index. The left counter
        /// is fixed at 4, and the right counter shows elapsed whole seconds.
        /// </summary>
        static void DrawMines(ArcadeActor actor, Vector2 pointer)
        {
            if (actor.Mines == null) return;
            Rect board = new Rect(360, 206, 240, 240);
            Bevel(new Rect(346, 139, 268, 321), Gray);
            Bevel(new Rect(355, 149, 250, 47), Gray, true);
            MineCounter(new Rect(364, 155, 45, 32), 4);
            MineCounter(new Rect(550, 155, 45, 32), Mathf.FloorToInt(actor.Duration - actor.Remaining));
            DiskArt.Draw(new Rect(464, 155, 32, 32), actor.GameResolved ? actor.Won ? "mine_face_1" : "mine_face_2" : "mine_face_0");
            Bevel(new Rect(board.x - 3, board.y - 3, board.width + 6, board.height + 6), Gray, true);
            for (int y = 0; y < MineBoard.Height; y++)
                for (int x = 0; x < MineBoard.Width; x++)
                {
                    int cell = x + y * MineBoard.Width;
                    Rect rect = new Rect(board.x + x * 30, board.y + y * 30, 30, 30);
                    // While playing, tile art is 0 for hidden and 1 for flagged. A revealed clue n
                    // uses 15 - n (clue 3 gives 12), and an empty revealed cell uses 15.
                    int art = actor.Mines.Hidden[cell] ? 0 : actor.Mines.Flagged[cell] ? 1 : actor.Mines.Clues[cell] > 0 ? 15 - actor.Mines.Clues[cell] : 15;
                    // After resolution every mine is shown: 3 for the mine committed on a loss, 1
                    // for a flagged mine and 5 for the rest. Other cells show their clue art.
                    if (actor.GameResolved) art = actor.Mines.Mines[cell] ? actor.CommittedChoice == cell && !actor.Won ? 3 : actor.Mines.Flagged[cell] ? 1 : 5 : actor.Mines.Clues[cell] > 0 ? 15 - actor.Mines.Clues[cell] : 15;
                    DiskArt.Draw(rect, "mine_tile_" + art);
                    if (Clicked(rect, pointer)) ArcadeNetwork.Send(actor, cell);
                }
        }

        /// <summary>
        /// Maze of Size × Size tiles, 38 pixels each. Art is chosen in order, with later rules
        /// winning: wall or floor, exit, key while not taken, door while closed. The player sprite
        /// is then drawn on top according to Facing.
        /// </summary>
        static void DrawChips(ArcadeActor actor, Vector2 pointer)
        {
            ChipsBoard board = actor.Chips;
            if (board == null) return;
            Fill(new Rect(140, 130, 680, 344), Gray);
            DiskArt.Draw(new Rect(165, 150, 257, 282), "chips_333");
            for (int y = 0; y < ChipsBoard.Size; y++)
                for (int x = 0; x < ChipsBoard.Size; x++)
                {
                    Rect rect = new Rect(340 + x * 38, 155 + y * 38, 38, 38);
                    int art = board.Walls[x, y] ? 1 : 0;
                    if (x == board.ExitX && y == board.ExitY) art = 21;
                    if (x == board.KeyX && y == board.KeyY && !board.HasKey) art = 100;
                    if (x == board.DoorX && y == board.DoorY && !board.DoorOpen) art = 22;
                    DiskArt.Draw(rect, "chips_" + art);
                    if (x == board.X && y == board.Y)
                        DiskArt.Draw(rect, "chips_" + (board.Facing == 0 ? 108 : board.Facing == 1 ? 111 : board.Facing == 2 ? 110 : 109));
                }
            Bevel(new Rect(635, 155, 150, 266), Gray);
            GameText(new Rect(640, 174, 140, 30), "LEVEL  001", 16);
            DiskArt.Draw(new Rect(683, 220, 48, 48), "chips_100");
            GameText(new Rect(641, 280, 138, 30), board.HasKey ? "KEY FOUND" : "GET THE KEY", 14);
            GameText(new Rect(640, 330, 140, 60), "OPEN THE DOOR\nREACH THE EXIT", 14);
            if (!actor.GameResolved) GameText(new Rect(185, 435, 590, 25), "WASD move · Q/E left/right", 14);
        }

        /// <summary>
        /// card &gt; 0 draws the card art; 0 or less draws an empty green sunken slot.
        /// </summary>
        static void Card(Rect rect, int card, bool selected = false)
        {
            if (selected) Fill(new Rect(rect.x - 3, rect.y - 3, rect.width + 6, rect.height + 6), Color.yellow);
            if (card > 0) DiskArt.Draw(rect, "cards_" + card);
            else Bevel(rect, new Color(0f, .35f, 0f), true);
        }

        /// <summary>
        /// Seven columns of five cards. Bit c of Mask marks column c as cleared, which hides its
        /// bottom card and dims the rest, so Mask 0b101 clears columns 0 and 2. Only bottom cards
        /// take clicks, and a click sends the column index.
        /// </summary>
        static void DrawGolf(ArcadeActor actor, Vector2 pointer)
        {
            GolfBoard board = actor.Golf;
            if (board == null) return;
            Fill(new Rect(140, 130, 680, 344), new Color(0f, .5f, 0f));
            for (int column = 0; column < 7; column++)
                for (int row = 0; row < 5; row++)
                {
                    if (row == 4 && (board.Mask & 1 << column) != 0) continue;
                    Rect rect = new Rect(205 + column * 79, 151 + row * 34, 52, 71);
                    int card = board.Tableau[column, row];
                    Color old = GUI.color;
                    if ((board.Mask & 1 << column) != 0) GUI.color = new Color(.45f, .45f, .45f);
                    Card(rect, card, false);
                    GUI.color = old;
                    if (row == 4 && Clicked(rect, pointer)) ArcadeNetwork.Send(actor, column);
                }
            Card(new Rect(250, 380, 49, 67), 54, false);
            Card(new Rect(390, 380, 49, 67), board.TopCard, false);
            GameText(new Rect(470, 393, 260, 32), "CHAIN   " + board.Cleared + " / 3", 20);
            GameText(new Rect(470, 427, 260, 25), "One rank up or down", 14);
        }

        static void DrawBlackjack(ArcadeActor actor, Vector2 pointer)
        {
            BlackjackBoard board = actor.Blackjack;
            if (board == null) return;
            Fill(new Rect(140, 130, 680, 344), new Color(0f, .4f, .22f));
            GameText(new Rect(200, 140, 450, 28), "DEALER  " + board.Dealer, 18);
            for (int i = 0; i < 2; i++) Card(new Rect(340 + i * 60, 178, 52, 71), board.DealerCards[i], false);
            GameText(new Rect(620, 158, 165, 28), "NEXT CARD", 14);
            Card(new Rect(675, 191, 52, 71), board.Next, false);
            // After a HIT (choice 0) the shown total adds the next card's rank, capped at 10. A
            // total of 14 with a rank-12 next card shows 24.
            int playerTotal = board.Player + (actor.GameResolved && actor.CommittedChoice == 0 ? Mathf.Min(10, GolfBoard.Rank(board.Next)) : 0);
            GameText(new Rect(200, 274, 450, 28), "PLAYER  " + playerTotal, 18);
            for (int i = 0; i < 2; i++) Card(new Rect(340 + i * 60, 309, 52, 71), board.PlayerCards[i], false);
            if (actor.GameResolved && actor.CommittedChoice == 0) Card(new Rect(460, 309, 52, 71), board.Next, false);
            if (Button(new Rect(290, 406, 170, 34), pointer, "HIT")) ArcadeNetwork.Send(actor, 0);
            if (Button(new Rect(485, 406, 170, 34), pointer, "STAND")) ArcadeNetwork.Send(actor, 1);
            if (!actor.GameResolved) DiskArt.Draw(new Rect(170, 455, 620, 17), "blakjak_31");
        }

        /// <summary>
        /// Puts back the lock mode and visibility saved when the mode took the cursor, and does
        /// nothing if the mode never took it.
        /// </summary>
        static void RestoreCursor()
        {
            if (!cursorOwned) return;
            Cursor.lockState = oldLock;
            Cursor.visible = oldVisible;
            cursorOwned = false;
        }

        /// <summary>
        /// Fades the viewer's HUD out through a CanvasGroup, adding one when the HUD has none.
        /// Holding Tab in a focused window shows the HUD again with its original raycast and
        /// interactable settings.
        /// </summary>
        static void UpdateHud(CameraRigController view)
        {
            if (!view.hud) return;
            CanvasGroup group = view.hud.GetComponent<CanvasGroup>();
            // If the HUD's group is no longer the one being hidden, the old group is restored
            // before the new one is captured.
            if (hiddenHud && group != hiddenHud) RestoreHud();
            if (!hiddenHud)
            {
                // addedHudGroup records that the group was created here, so RestoreHud destroys it
                // rather than leaving the component behind.
                addedHudGroup = !group;
                if (!group) group = view.hud.gameObject.AddComponent<CanvasGroup>();
                hiddenHud = group;
                oldHudAlpha = group.alpha;
                oldHudBlocks = group.blocksRaycasts;
                oldHudInteractable = group.interactable;
            }
            PreserveInteractionPanels(view);
            bool preview = Application.isFocused && Input.GetKey(KeyCode.Tab);
            hiddenHud.alpha = preview ? 1f : 0f;
            hiddenHud.blocksRaycasts = preview && oldHudBlocks;
            hiddenHud.interactable = preview && oldHudInteractable;
        }

        /// <summary>
        /// Keeps opening panels visible while their HUD is faded out. For each active CursorOpener
        /// whose `_opening` is true, it climbs to the ancestor just below mainContainer or the HUD
        /// root, adds a CanvasGroup there if needed, and sets ignoreParentGroups. Panels whose
        /// opener is no longer opening, or was destroyed, get their saved setting back, and groups
        /// added here are removed.
        /// </summary>
        static void PreserveInteractionPanels(CameraRigController view)
        {
            var active = new HashSet<CanvasGroup>();
            foreach (RoR2.UI.CursorOpener opener in view.hud.GetComponentsInChildren<RoR2.UI.CursorOpener>())
            {
                if (!opener.isActiveAndEnabled) continue;
                object value = modalOpening?.GetValue(opener);
                if (value is not bool opening || !opening) continue;
                Transform panel = opener.transform;
                Transform root = view.hud.mainContainer.transform;
                // The climb stops at the child directly under mainContainer or the HUD transform.
                // An opener sitting on either of those two is skipped.
                while (panel.parent && panel.parent != root && panel.parent != view.hud.transform)
                    panel = panel.parent;
                if (panel == root || panel == view.hud.transform) continue;
                CanvasGroup group = panel.GetComponent<CanvasGroup>();
                bool created = !group;
                if (!group) group = panel.gameObject.AddComponent<CanvasGroup>();
                // The first sighting stores the original settings. Later frames leave them alone,
                // so the forced true never replaces the value to restore.
                if (!modalGroups.ContainsKey(group))
                    modalGroups[group] = (created, group.ignoreParentGroups);
                group.ignoreParentGroups = true;
                active.Add(group);
            }
            // Removals are collected first because the dictionary cannot change while it is being
            // enumerated. Destroyed keys, which compare equal to Unity null, are removed as well.
            var inactive = new List<CanvasGroup>();
            foreach (var entry in modalGroups)
                if (!entry.Key || !active.Contains(entry.Key))
                {
                    if (entry.Key)
                    {
                        entry.Key.ignoreParentGroups = entry.Value.Item2;
                        if (entry.Value.Item1) UnityEngine.Object.Destroy(entry.Key);
                    }
                    inactive.Add(entry.Key);
                }
            foreach (CanvasGroup group in inactive) modalGroups.Remove(group);
        }

        /// <summary>
        /// Undoes UpdateHud and PreserveInteractionPanels. It restores every preserved panel, then
        /// the HUD group's alpha and flags, destroying any component this code added.
        /// </summary>
        static void RestoreHud()
        {
            foreach (var entry in modalGroups)
                if (entry.Key)
                {
                    entry.Key.ignoreParentGroups = entry.Value.Item2;
                    if (entry.Value.Item1) UnityEngine.Object.Destroy(entry.Key);
                }
            modalGroups.Clear();
            if (!hiddenHud) return;
            hiddenHud.alpha = oldHudAlpha;
            hiddenHud.blocksRaycasts = oldHudBlocks;
            hiddenHud.interactable = oldHudInteractable;
            if (addedHudGroup) UnityEngine.Object.Destroy(hiddenHud);
            hiddenHud = null;
            addedHudGroup = false;
        }

        /// <summary>
        /// Unbinds the actor. It starts the death fade when the body is dead, gives back the cursor
        /// and HUD, and resets per-binding state. The free-look yaw, pitch and zoom are kept.
        /// </summary>
        static void Release()
        {
            if (local && local.Body && local.Body.healthComponent && !local.Body.healthComponent.alive)
                NotifyDeath(local);
            RestoreCursor();
            RestoreHud();
            // orbitRound and shownNotice are reset to MaxValue, so the next binding re-aims the
            // camera and replays the notice fade.
            local = null; rig = null; poseReady = false; inputFrame = -1; orbitRound = uint.MaxValue; shownNotice = uint.MaxValue;
        }

        /// <summary>
        /// Tears down in order. Hooks go first so no callback arrives mid-teardown, then Release
        /// restores the cursor and HUD, then the UI object, the cursor textures and the art and
        /// icon caches are disposed.
        /// </summary>
        internal static void Uninstall()
        {
            On.RoR2.CameraRigController.SetCameraState -= CameraState; On.RoR2.UI.MPEventSystem.LateUpdate -= CursorUpdate;
            cursorHook?.Dispose(); cursorHook = null; Release();
            if (ui) UnityEngine.Object.Destroy(ui); bonziVoice = null; feedback = null; deathAt = -100f; deathBody = 0;
            foreach (Texture2D variant in cursorVariants.Values) if (variant) UnityEngine.Object.Destroy(variant);
            cursorVariants.Clear(); cursor = null; AuthoredContent.Dispose(); NativeItemIcons.Dispose(); DiskArt.Dispose(); ClippyPortrait.Dispose();
        }

        /// <summary>
        /// Parses an HTML-style colour string from authored content.
        /// </summary>
        static Color AuthorColor(string hex) { ColorUtility.TryParseHtmlString(hex, out Color color); return color; }

        /// <summary>
        /// Draws one authored element. Non-text kinds get a colour-filled box with a white label,
        /// while "text" and "link" draw only their label in the element colour, and links get a
        /// 1-pixel underline. Images are scaled to fit, and font size scales with the page.
        /// </summary>
        static void AuthorElementDraw(Rect rect, AuthorElement element, float scale)
        {
            bool isText = element.kind == "text" || element.kind == "link";
            if (!isText) Fill(rect, AuthorColor(element.color));
            if (element.image.Length > 0)
            {
                Texture2D image = AuthoredContent.Texture(element.image);
                if (image) GUI.DrawTexture(rect, image, ScaleMode.ScaleToFit);
            }
            GUIStyle style = new GUIStyle(text) { fontSize = Mathf.RoundToInt(element.font * scale), alignment = TextAnchor.MiddleCenter, wordWrap = true };
            style.normal.textColor = isText ? AuthorColor(element.color) : Color.white;
            if (element.label.Length > 0) Label(rect, element.label, style);
            if (element.kind == "link") Fill(new Rect(rect.x, rect.yMax - 2, rect.width, 1), AuthorColor(element.color));
        }

        /// <summary>
        /// Draws an authored round inside a 670-wide port. 0.8375 is 670 / 800, so an 800×360
        /// authored layout fills the 670×301.5 port. Elements are drawn in order, at positions from
        /// round.Position for the current or frozen elapsed time.
        /// </summary>
        static void DrawAuthoredGame(ArcadeActor actor, Vector2 pointer)
        {
            AuthoredRound round = actor.CustomRound;
            if (round == null) return;
            Rect port = new Rect(145, 144, 670, 301.5f);
            Fill(port, AuthorColor(round.Game.background));
            float elapsed = actor.GameResolved ? actor.ResolvedElapsed : actor.Duration - actor.Remaining;
            for (int i = 0; i < round.Game.elements.Length; i++)
            {
                AuthorElement element = round.Game.elements[i];
                var position = round.Position(i, elapsed, actor.GameSpeed);
                Rect rect = new Rect(port.x + position.x * .8375f, port.y + position.y * .8375f, element.w * .8375f, element.h * .8375f);
                // Bit i of Mask dims element i to 35 percent opacity; the 64-bit mask covers up to
                // 64 elements.
                bool filled = (round.Mask & 1UL << i) != 0;
                Color previous = GUI.color;
                if (filled) GUI.color = new Color(1f, 1f, 1f, .35f);
                AuthorElementDraw(rect, element, .8375f);
                GUI.color = previous;
            }
            // Hit-testing runs only on mouse-down and walks the elements back to front. The
            // topmost target or hazard therefore wins and sends its index.
            if (Event.current.type == EventType.MouseDown)
                for (int i = round.Game.elements.Length - 1; i >= 0; i--)
                {
                    AuthorElement element = round.Game.elements[i];
                    if (element.kind != "target" && element.kind != "hazard") continue;
                    var position = round.Position(i, elapsed, actor.GameSpeed);
                    Rect rect = new Rect(port.x + position.x * .8375f, port.y + position.y * .8375f, element.w * .8375f, element.h * .8375f);
                    if (Clicked(rect, pointer)) { ArcadeNetwork.Send(actor, i); return; }
                }
        }

        /// <summary>
        /// Authored page height is the layout height scaled to the viewport width, plus 90 for an
        /// e-shop button or 78 per market row plus 50. An 800-high layout in a 912-wide view with
        /// three market rows gives 912 + 284 = 1196.
        /// </summary>
        static float AuthoredPageHeight(ArcadeActor actor, WebPage page, float width) => page.Layout.height * width / 800f
            + (page.Action == WebAction.EShop ? 90 : page.Action == WebAction.MarketBuying ? actor.MarketBuying.Length * 78 + 50
                : page.Action == WebAction.MarketSelling ? actor.MarketSelling.Length * 78 + 50 : 0);

        /// <summary>
        /// Draws an authored web page at width / 800 scale, shifted up by scroll, then draws the
        /// page's action block below the layout.
        /// </summary>
        static void DrawAuthoredPage(ArcadeActor actor, WebPage page, Vector2 pointer, float width, float scroll, Action<string> navigate)
        {
            AuthorPage layout = page.Layout;
            float scale = width / 800f;
            Fill(new Rect(0, -scroll, width, layout.height * scale), AuthorColor(layout.background));
            foreach (AuthorElement element in layout.elements)
            {
                Rect rect = new Rect(element.x * scale, element.y * scale - scroll, element.w * scale, element.h * scale);
                AuthorElementDraw(rect, element, scale);
                // A link navigates only when BrowserPages knows its target; otherwise it is drawn
                // but does nothing.
                if (element.kind == "link" && BrowserPages.Find(element.target) != null && Clicked(rect, pointer)) navigate(element.target);
            }
            // The action block starts where the scaled layout ends, so it scrolls together with
            // the page.
            float actionTop = layout.height * scale - scroll;
            if (page.Action == WebAction.EShop && Button(new Rect(20, actionTop + 10, 260, 36), pointer, "VISIT E-SHOP", actor.BrowserShopReady)) ArcadeNetwork.Send(actor, -50);
            if (page.Action == WebAction.MarketBuying || page.Action == WebAction.MarketSelling)
                DrawEbayRows(actor, page.Action == WebAction.MarketBuying, pointer, 20, width - 40, actionTop + 12, false);
        }

        /// <summary>
        /// Browser window for the actor. Each page is drawn into a scrolled viewport by the drawer
        /// for its layout or template. The chrome buttons move through history, go home, toggle
        /// favourites, scroll in 100-pixel steps, and close the window with -11.
        /// </summary>
        static void DrawBrowser(ArcadeActor actor, Vector2 pointer)
        {
            // A new actor or round starts a fresh history on the home page, with scroll,
            // favourites and the market search all reset.
            if (browserOwner != actor.GetInstanceID() || browserRound != actor.Round)
            {
                browserOwner = actor.GetInstanceID(); browserRound = actor.Round;
                browser = new BrowserHistory(); browser.Navigate("http://home.micro/"); browserScroll = 0f; browserFavorites = false;
                ResetEbayzaar();
            }
            WebPage page = BrowserPages.Find(browser.Address);
            Bevel(new Rect(14, 63, 932, 465), Gray);
            Fill(new Rect(20, 69, 920, 21), Navy);
            GUIStyle title = new GUIStyle(text) { fontSize = 14, alignment = TextAnchor.MiddleLeft };
            Label(new Rect(28, 69, 840, 21), page.Title + " - INTERNET EXPLORER", title);
            if (Button(new Rect(914, 72, 20, 19), pointer, "X")) { ArcadeNetwork.Send(actor, -11); return; }
            GUIStyle menu = new GUIStyle(text) { fontSize = 11, alignment = TextAnchor.MiddleLeft };
            menu.normal.textColor = Color.black;
            Label(new Rect(26, 92, 850, 13), "FILE    EDIT    VIEW    FAVORITES    TOOLS    HELP", menu);
            if (Button(new Rect(26, 106, 62, 26), pointer, "<", browser.CanBack)) { browser.Back(); browserScroll = 0; }
            if (Button(new Rect(94, 106, 80, 26), pointer, ">", browser.CanForward)) { browser.Forward(); browserScroll = 0; }
            if (Button(new Rect(180, 106, 77, 26), pointer, "REFRESH")) browserScroll = 0;
            if (Button(new Rect(263, 106, 58, 26), pointer, "HOME")) Navigate("http://home.micro/");
            if (Button(new Rect(327, 106, 94, 26), pointer, "FAVORITES")) browserFavorites = !browserFavorites;
            Label(new Rect(429, 107, 53, 24), "ADDRESS", menu);
            Bevel(new Rect(486, 106, 448, 26), Color.white, true);
            Label(new Rect(493, 108, 434, 22), page.Address, menu);
            Fill(new Rect(22, 137, 916, 359), Color.white);
            float pageWidth = browserFavorites ? 680 : 868;
            if (browserFavorites)
            {
                Fill(new Rect(22, 137, 184, 359), new Color(.94f, .94f, .94f));
                Label(new Rect(32, 147, 164, 26), "FAVORITES", menu);
                if (Button(new Rect(32, 186, 162, 35), pointer, "MICRO-NET", true)) Navigate("http://home.micro/");
                if (Button(new Rect(32, 227, 162, 35), pointer, "BONZI ONLINE", true)) Navigate("http://bonzi.micro/");
                if (Button(new Rect(32, 268, 162, 35), pointer, "FIELD GUIDE", true)) Navigate("http://guide.micro/");
                if (Button(new Rect(32, 309, 162, 35), pointer, "EBAYZAAR", true)) Navigate("http://ebayzaar.micro/");
                if (Button(new Rect(32, 350, 162, 35), pointer, "DESKTOP DEPOT", true)) Navigate("http://desktopdepot.micro/");
                if (Button(new Rect(32, 391, 162, 35), pointer, "AURELIONITE BANK", true)) Navigate("http://bankofaurelionite.micro/");
                if (Button(new Rect(32, 432, 162, 35), pointer, "DRONES-R-US", true)) Navigate("http://drones-r-us.micro/");
            }
            Rect viewport = new Rect(browserFavorites ? 210 : 24, 139, browserFavorites ? 726 : 912, 355);
            GUIStyle body = new GUIStyle(text) { fontSize = 14, alignment = TextAnchor.UpperLeft, wordWrap = true };
            body.normal.textColor = Color.black;
            // Content height decides how far the view can scroll. The default is 100, plus each
            // paragraph's height and a 16-pixel gap, 31 per link, and 90 for an e-shop block.
            // Later rules override it for the special templates and for authored layouts.
            float height = 100;
            foreach (string paragraph in page.Paragraphs) height += MenuFont.Height(paragraph, pageWidth, 14) + 16;
            height += page.Links.Length * 31 + (page.Action == WebAction.EShop ? 90 : 0);
            if (page.Template == WebTemplate.Marketplace) height = EbayzaarHeight(actor, page);
            if (page.Template == WebTemplate.DesktopStore) height = 355;
            if (page.Template == WebTemplate.Bank) height = 560;
            if (page.Template == WebTemplate.Drones) height = 560;
            if (page.Layout != null) height = AuthoredPageHeight(actor, page, viewport.width);
            float maxScroll = Mathf.Max(0, height - viewport.height);
            // Each wheel unit scrolls 24 pixels. The value is also clamped every frame, because
            // content height can shrink when the page or the filters change.
            if (acceptUiInput && viewport.Contains(pointer) && Event.current.type == EventType.ScrollWheel)
            { browserScroll = Mathf.Clamp(browserScroll + Event.current.delta.y * 24, 0, maxScroll); Event.current.Use(); }
            browserScroll = Mathf.Clamp(browserScroll, 0, maxScroll);
            bool outerInput = acceptUiInput;
            // Page content takes clicks only while the pointer is inside the viewport. The outer
            // flag is restored in finally.
            acceptUiInput &= viewport.Contains(pointer);
            // BeginGroup moves the GUI origin to the viewport's corner and clips drawing to it, so
            // the pointer is made local by subtracting the viewport position.
            GUI.BeginGroup(viewport); try
            {
                Vector2 local = pointer - viewport.position;
                if (page.Layout != null) DrawAuthoredPage(actor, page, local, viewport.width, browserScroll, Navigate);
                else if (page.Template == WebTemplate.Marketplace) DrawEbayzaar(actor, page, local, viewport.width, browserScroll, Navigate);
                else if (page.Template == WebTemplate.DesktopStore) DrawDesktopStoreCover(local, viewport.width, browserScroll, Navigate);
                else if (page.Template == WebTemplate.Bank) DrawBank(actor, local, viewport.width, browserScroll, Navigate);
                else if (page.Template == WebTemplate.Drones) DrawDroneStore(actor, local, viewport.width, browserScroll, Navigate);
                else
                {
                    float y = 16 - browserScroll;
                    Color headingColor = page.Template == WebTemplate.Shop ? new Color(.42f, .08f, .63f) : new Color(0f, 0f, .55f);
                    GUIStyle heading = new GUIStyle(body) { fontSize = 24, fontStyle = FontStyle.Bold };
                    heading.normal.textColor = headingColor;
                    Label(new Rect(20, y, pageWidth, 40), page.Heading, heading); y += 52;
                    if (page.Template == WebTemplate.Directory) { Fill(new Rect(20, y, pageWidth, 3), headingColor); y += 17; }
                    foreach (string paragraph in page.Paragraphs)
                    { float textHeight = MenuFont.Height(paragraph, pageWidth, 14); Label(new Rect(20, y, pageWidth, textHeight + 2), paragraph, body); y += textHeight + 16; }
                    if (page.Action == WebAction.EShop)
                    {
                        Label(new Rect(20, y, pageWidth, 26), "ATTACK WINS  " + actor.AttackWins + " / 5     INTEGRITY  " + actor.Integrity + " / " + actor.MaxIntegrity, body);
                        y += 32;
                        if (Button(new Rect(20, y, 260, 36), local, "VISIT E-SHOP", actor.BrowserShopReady)) ArcadeNetwork.Send(actor, -50);
                        y += 54;
                    }
                    foreach (WebLink link in page.Links)
                    {
                        Rect rect = new Rect(20, y, pageWidth, 28);
                        bool hover = rect.Contains(local);
                        GUIStyle linkStyle = new GUIStyle(body);
                        linkStyle.normal.textColor = hover ? new Color(.5f, 0f, .5f) : Color.blue;
                        Label(rect, link.Label, linkStyle); Fill(new Rect(20, y + 22, Mathf.Min(pageWidth, link.Label.Length * 8), 1), linkStyle.normal.textColor);
                        // Navigating changes the page, so the loop stops instead of laying out the
                        // old page's remaining links.
                        if (Clicked(rect, local)) { Navigate(link.Address); break; }
                        y += 31;
                    }
                }
            }
            finally { GUI.EndGroup(); acceptUiInput = outerInput; }
            // The scroll arrows move 100 pixels within 0..maxScroll and are disabled at each end.
            if (Button(new Rect(910, 139, 26, 24), pointer, "^", browserScroll > 0)) browserScroll = Mathf.Max(0, browserScroll - 100);
            if (Button(new Rect(910, 468, 26, 24), pointer, "v", browserScroll < maxScroll)) browserScroll = Mathf.Min(maxScroll, browserScroll + 100);
            Bevel(new Rect(22, 500, 916, 20), Gray, true); Label(new Rect(30, 500, 800, 20), "DONE", menu);
        }

        /// <summary>
        /// Placeholder storefront whose only active control returns to the home page.
        /// </summary>
        static void DrawDesktopStoreCover(Vector2 pointer, float width, float scroll, Action<string> navigate)
        {
            Fill(new Rect(0, -scroll, width, 355), DepotPaper);
            Label(new Rect(20, 45 - scroll, width - 40, 42), "DESKTOP DEPOT", DepotStyle(28, DepotBlue, true));
            Fill(new Rect(20, 111 - scroll, width - 40, 92), DepotBlue);
            GUIStyle comingSoon = DepotStyle(32, Color.white, true);
            comingSoon.alignment = TextAnchor.MiddleCenter;
            Label(new Rect(30, 127 - scroll, width - 60, 58), "COMING SOON", comingSoon);
            Label(new Rect(25, 226 - scroll, width - 50, 40), "A BETTER DESKTOP IS UNDER CONSTRUCTION.", DepotStyle(14, DepotTeal, true));
            if (EbayButton(new Rect(25, 283 - scroll, 200, 34), pointer, "MICRO-NET HOME")) navigate("http://home.micro/");
        }

        /// <summary>
        /// Height of the listing layout: 230 for the header, 190 per row of two products, and 62
        /// for the footer. Five products give 230 + 3·190 + 62 = 862.
        /// </summary>
        static float DesktopStoreHeight(WebPage page) => 230 + Mathf.Ceil(DesktopStore.Listings(page.Address).Length / 2f) * 190 + 62;
        static GUIStyle DepotStyle(int size, Color color, bool bold = false) => new GUIStyle(text)
        { fontSize = size, alignment = TextAnchor.UpperLeft, wordWrap = true, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, normal = { textColor = color } };

        /// <summary>
        /// Small product picture in the product's accent colour. Category 1 uses a tinted cursor,
        /// and category 2 a bevelled bar with four alternating squares. Category 3 is a shape 34
        /// wide for 18 rows that then narrows by 1.15 pixels per row on each side, with a white
        /// cross. Any other category gets a bevelled box with a white stripe and a plus mark.
        /// </summary>
        static void DepotIcon(Rect rect, DesktopProduct product)
        {
            ColorUtility.TryParseHtmlString(product.Color, out Color accent);
            Fill(rect, new Color(.91f, .92f, .9f));
            if (product.Category == 1)
            {
                GUI.DrawTexture(new Rect(rect.center.x - 12, rect.center.y - 15, 24, 30), CursorVariant(accent));
                return;
            }
            if (product.Category == 2)
            {
                Bevel(new Rect(rect.x + 4, rect.y + 10, rect.width - 8, 30), Gray);
                Fill(new Rect(rect.x + 7, rect.y + 13, rect.width - 14, 6), accent);
                for (int i = 0; i < 4; i++) Fill(new Rect(rect.x + 8 + i * 9, rect.y + 24, 6, 7), i % 2 == 0 ? accent : Color.white);
                return;
            }
            if (product.Category == 3)
            {
                for (int y = 0; y < 32; y++)
                {
                    // Rows 0..17 are 17 pixels either side of centre; from row 18 each side
                    // shrinks by 1.15 per row, down to at least 1.
                    float half = y < 18 ? 17 : Mathf.Max(1, 17 - (y - 18) * 1.15f);
                    Fill(new Rect(rect.center.x - half, rect.y + 8 + y, half * 2, 1), accent);
                }
                Fill(new Rect(rect.center.x - 3, rect.y + 15, 6, 18), Color.white);
                Fill(new Rect(rect.center.x - 9, rect.y + 21, 18, 6), Color.white);
                return;
            }
            Bevel(new Rect(rect.x + 7, rect.y + 6, rect.width - 14, rect.height - 12), accent);
            Fill(new Rect(rect.x + 14, rect.y + 9, rect.width - 28, 10), Color.white);
            Fill(new Rect(rect.x + 13, rect.yMax - 21, rect.width - 26, 12), DepotPaper);
            Fill(new Rect(rect.center.x - 2, rect.yMax - 20, 4, 10), accent);
            Fill(new Rect(rect.center.x - 5, rect.yMax - 17, 10, 4), accent);
        }

        /// <summary>
        /// Department page with a header, department links in a sidebar, and product cards two per
        /// row, 190 pixels apart. The buy buttons are disabled.
        /// </summary>
        static void DrawDesktopStore(WebPage page, Vector2 pointer, float width, float scroll, Action<string> navigate)
        {
            float top = -scroll, sidebar = 154, content = sidebar + 26, contentWidth = width - content - 38;
            int category = DesktopStore.Category(page.Address);
            DesktopProduct[] products = DesktopStore.Listings(page.Address);
            Fill(new Rect(0, top, width, DesktopStoreHeight(page)), DepotPaper);
            Fill(new Rect(0, top, width, 77), DepotBlue);
            Label(new Rect(18, top + 10, width - 36, 37), "DESKTOP DEPOT", DepotStyle(28, Color.white, true));
            Label(new Rect(20, top + 50, width - 40, 20), "LOOK SHARP. BROWSE HAPPY.", DepotStyle(11, new Color(.63f, .92f, .83f)));
            Fill(new Rect(0, top + 77, width, 31), DepotTeal);
            Label(new Rect(18, top + 84, width - 190, 23), "CURSORS  /  TOOLBARS  /  SOFTWARE  /  EXTRAS", DepotStyle(width < 800 ? 10 : 12, Color.white));
            if (EbayButton(new Rect(width - 155, top + 81, 133, 24), pointer, "MICRO-NET HOME")) navigate("http://home.micro/");
            Fill(new Rect(16, top + 126, width - 54, 50), new Color(1f, .96f, .76f));
            Label(new Rect(27, top + 133, width - 76, 20), "CATALOG PREVIEW", DepotStyle(13, DepotBlue, true));
            Label(new Rect(27, top + 153, width - 76, 20), "PURCHASES AND EFFECTS COMING SOON.", DepotStyle(11, DepotBlue));
            Label(new Rect(18, top + 196, sidebar, 23), "SHOP DEPARTMENTS", DepotStyle(11, DepotTeal, true));
            for (int i = 0; i < DesktopStore.Categories.Length; i++)
            {
                Rect rect = new Rect(16, top + 226 + i * 34, sidebar, 29);
                if (i == category)
                {
                    Fill(rect, DepotBlue);
                    Label(new Rect(rect.x + 8, rect.y + 6, rect.width - 12, 21), DesktopStore.Categories[i], DepotStyle(11, Color.white, true));
                }
                else if (EbayLink(new Rect(rect.x + 8, rect.y + 6, rect.width - 12, 23), pointer, DesktopStore.Categories[i], 11)) navigate(DesktopStore.Addresses[i]);
            }
            Label(new Rect(24, top + 417, sidebar - 12, 92), "YOUR DESKTOP,\nYOUR STYLE.\n\nMORE DOWNLOADS\nON THE WAY.", DepotStyle(11, DepotTeal));
            Label(new Rect(content, top + 193, contentWidth, 25), DesktopStore.Categories[category], DepotStyle(18, DepotBlue, true));
            float cardWidth = (contentWidth - 12) / 2;
            for (int index = 0; index < products.Length; index++)
            {
                DesktopProduct product = products[index];
                // Card index i sits in column i % 2 and row i / 2, and the two columns share the
                // content width minus a 12-pixel gap.
                float x = content + index % 2 * (cardWidth + 12), y = top + 230 + index / 2 * 190;
                Fill(new Rect(x, y, cardWidth, 178), new Color(.73f, .78f, .79f));
                Fill(new Rect(x + 1, y + 1, cardWidth - 2, 176), Color.white);
                DepotIcon(new Rect(x + 12, y + 13, 48, 48), product);
                Label(new Rect(x + 70, y + 15, cardWidth - 82, 46), product.Name, DepotStyle(13, DepotBlue, true));
                Label(new Rect(x + 12, y + 78, cardWidth - 24, 53), product.Description, DepotStyle(12, Color.black));
                Label(new Rect(x + 12, y + 143, cardWidth - 130, 24), "PRICE TBA", DepotStyle(10, DepotTeal, true));
                EbayButton(new Rect(x + cardWidth - 118, y + 134, 106, 31), pointer, "COMING SOON", false);
            }
            float footer = top + 230 + Mathf.Ceil(products.Length / 2f) * 190;
            Fill(new Rect(content, footer + 5, contentWidth, 1), DepotTeal);
            Label(new Rect(content, footer + 16, contentWidth, 33), "NO SHIPPING. NO DISKS. JUST A BETTER DESKTOP.", DepotStyle(10, DepotTeal));
        }

        /// <summary>
        /// Bank page with three balances and a transfer form. Raw key events type into the amount
        /// box, and the MAX, 1 and 100 buttons fill it. Five route buttons choose bankRoute, and
        /// CONFIRM sends ArcadeNetwork.Finance with the route byte and the amount.
        /// </summary>
        static void DrawBank(ArcadeActor actor, Vector2 pointer, float width, float scroll, Action<string> navigate)
        {
            float top = -scroll;
            Fill(new Rect(0, top, width, 560), DepotPaper);
            Fill(new Rect(0, top, width, 70), DepotBlue);
            Label(new Rect(18, top + 9, width - 36, 31), "BANK OF AURELIONITE", DepotStyle(24, new Color(1, .86f, .4f), true));
            Label(new Rect(20, top + 46, width - 40, 20), "A GOLDEN FUTURE, ONE DEPOSIT AT A TIME.", DepotStyle(11, Color.white));
            float boxWidth = (width - 48) / 3;
            string[] names = { "GOLD WALLET", "DEBIT", "OFF-SHORE" };
            uint[] balances = { actor.Money, actor.Debit, actor.Offshore };
            for (int i = 0; i < 3; i++)
            {
                float x = 16 + i * (boxWidth + 8);
                Bevel(new Rect(x, top + 82, boxWidth, 64), Color.white);
                Label(new Rect(x + 10, top + 89, boxWidth - 20, 20), names[i], DepotStyle(12, DepotBlue, true));
                Label(new Rect(x + 10, top + 112, boxWidth - 20, 27), "$" + balances[i], DepotStyle(20, DepotTeal, true));
            }
            Label(new Rect(18, top + 164, 178, 26), "AMOUNT TO RECEIVE", DepotStyle(12, DepotBlue, true));
            Rect input = new Rect(200, top + 158, 170, 32);
            Bevel(input, Color.white, true);
            if (Clicked(input, pointer)) bankEditing = true;
            // Backspace deletes, Enter ends editing, and digits append up to ten characters. Other
            // keys are left unused for other handlers.
            if (bankEditing && acceptUiInput && Event.current.type == EventType.KeyDown)
            {
                Event key = Event.current;
                if (key.keyCode == KeyCode.Backspace) { if (bankAmount.Length > 0) bankAmount = bankAmount.Substring(0, bankAmount.Length - 1); key.Use(); }
                else if (key.keyCode == KeyCode.Return || key.keyCode == KeyCode.KeypadEnter) { bankEditing = false; key.Use(); }
                else if (key.character is >= '0' and <= '9' && bankAmount.Length < 10) { bankAmount += key.character; key.Use(); }
            }
            Label(new Rect(input.x + 7, input.y + 7, input.width - 14, 23), bankAmount + (bankEditing && Time.unscaledTime % 1f < .5f ? "|" : ""), DepotStyle(14, Color.black));
            var current = new BankBalances(actor.Money, actor.Debit, actor.Offshore);
            // MAX asks BankRules for the largest amount possible on the chosen route and writes it
            // with the invariant culture, so it parses back below.
            if (EbayButton(new Rect(380, top + 158, 70, 32), pointer, "MAX")) bankAmount = BankRules.Maximum(current, bankRoute).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (EbayButton(new Rect(460, top + 158, 65, 32), pointer, "1")) bankAmount = "1";
            if (EbayButton(new Rect(535, top + 158, 65, 32), pointer, "100")) bankAmount = "100";
            float routeWidth = (width - 48) / 2;
            for (int index = 0; index < bankRoutes.Length; index++)
            {
                Rect rect = new Rect(16 + index % 2 * (routeWidth + 12), top + 207 + index / 2 * 40, routeWidth, 32);
                if ((int)bankRoute == index) Fill(new Rect(rect.x - 2, rect.y - 2, rect.width + 4, rect.height + 4), DepotTeal);
                if (EbayButton(rect, pointer, bankRoutes[index])) { bankRoute = (BankTransfer)index; bankEditing = false; }
            }
            // NumberStyles.None accepts digits only. An empty box, or a ten-digit value above
            // uint.MaxValue, fails to parse and disables the transfer.
            bool amountValid = uint.TryParse(bankAmount, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out uint amount);
            // Routes into off-shore charge a quoted cost for the amount received. Withdrawing from
            // off-shore joins them in the OffshoreReady check.
            bool burnsOnReceive = bankRoute is BankTransfer.WalletToOffshore or BankTransfer.DebitToOffshore;
            bool offshoreTransfer = burnsOnReceive || bankRoute == BankTransfer.OffshoreToDebit;
            // Confirm needs no pending request, a parsed amount, OffshoreReady for any off-shore
            // route, and BankRules.Transfer succeeding on the current balances; the resulting
            // balances are discarded here.
            bool enabled = !actor.BankPending && amountValid && (!offshoreTransfer || actor.OffshoreReady)
                && BankRules.Transfer(current, bankRoute, amount, out _);
            // Other routes cost exactly the amount. A quote of ulong.MaxValue is shown as an
            // invalid amount.
            ulong cost = burnsOnReceive ? BankRules.Quote(actor.Offshore, amount) : amount;
            string quote = !amountValid || cost == ulong.MaxValue ? "ENTER A VALID AMOUNT." : "PAY $" + cost + "  /  RECEIVE $" + amount + "\n" + bankRoutes[(int)bankRoute];
            Label(new Rect(18, top + 334, width - 36, 40), quote, DepotStyle(12, DepotBlue, true));
            if (EbayButton(new Rect(18, top + 382, 260, 35), pointer, "CONFIRM TRANSFER", enabled)) { bankEditing = false; ArcadeNetwork.Finance(actor, (byte)bankRoute, amount); }
            if (EbayLink(new Rect(300, top + 392, 180, 24), pointer, "MICRO-NET HOME")) navigate("http://home.micro/");
            Label(new Rect(18, top + 430, width - 36, 24), actor.BankStatus, DepotStyle(12, DepotTeal, true));
            // The next-dollar rate is printed as "OVER LIMIT" once it no longer fits in a uint.
            Label(new Rect(18, top + 469, width - 36, 82), "DEBIT: 1:1 TRANSFERS. KEPT BETWEEN STAGES; RESETS EACH RUN.\nOFF-SHORE: KEPT BETWEEN RUNS. NEXT $1 COSTS $" + (BankRules.Rate(actor.Offshore) > uint.MaxValue ? "OVER LIMIT" : BankRules.Rate(actor.Offshore).ToString()) + ".\nRATE COMPOUNDS BY 10% PER $100 STORED, ROUNDED UP. WITHDRAWALS TO DEBIT ARE 1:1.", DepotStyle(11, DepotBlue));
        }

        /// <summary>
        /// Drone shop listing the actor's stock two per row, 172 pixels apart, with prices from
        /// DronePrices. Buying sends Finance code 10 + slot with amount 0, and needs enough debit
        /// and no pending bank request.
        /// </summary>
        static void DrawDroneStore(ArcadeActor actor, Vector2 pointer, float width, float scroll, Action<string> navigate)
        {
            float top = -scroll;
            Fill(new Rect(0, top, width, 540), new Color(.94f, .98f, 1f));
            Fill(new Rect(0, top, width, 74), new Color(.08f, .28f, .48f));
            Label(new Rect(18, top + 10, width - 36, 34), "DRONES-R-US", DepotStyle(28, Color.white, true));
            Label(new Rect(20, top + 49, width - 40, 21), "YOUR FRIENDLY NEIGHBORHOOD AIR SUPPORT.", DepotStyle(11, new Color(.7f, 1, .87f)));
            Label(new Rect(18, top + 91, width - 190, 24), "DEBIT $" + actor.Debit + "  |  DELIVERY INCLUDED  |  3X STAGE PRICE", DepotStyle(11, DepotBlue, true));
            if (EbayLink(new Rect(width - 150, top + 91, 130, 24), pointer, "VISIT THE BANK", 11)) navigate("http://bankofaurelionite.micro/");
            float cardWidth = (width - 48) / 2;
            for (int slot = 0; slot < actor.DroneStock.Length; slot++)
            {
                int stock = actor.DroneStock[slot];
                // Stock entries outside DroneStore.Products are skipped, leaving their card slot
                // empty.
                if (stock < 0 || stock >= DroneStore.Products.Length) continue;
                DroneProduct product = DroneStore.Products[stock];
                uint price = actor.DronePrices[slot];
                float x = 16 + slot % 2 * (cardWidth + 12), y = top + 132 + slot / 2 * 172;
                Bevel(new Rect(x, y, cardWidth, 158), Color.white);
                // The portrait comes from the master prefab's body; when any link in that chain is
                // missing, a simple drawn shape is used.
                var master = product.Master ? product.Master.GetComponent<CharacterMaster>() : null;
                var droneBody = master && master.bodyPrefab ? master.bodyPrefab.GetComponent<CharacterBody>() : null;
                if (droneBody && droneBody.portraitIcon) GUI.DrawTexture(new Rect(x + 10, y + 12, 48, 48), droneBody.portraitIcon, ScaleMode.ScaleToFit);
                else
                {
                    Fill(new Rect(x + 18, y + 25, 32, 16), DepotTeal);
                    Fill(new Rect(x + 8, y + 19, 52, 3), DepotBlue);
                }
                Label(new Rect(x + 70, y + 13, cardWidth - 82, 43), product.Name, DepotStyle(14, DepotBlue, true));
                Label(new Rect(x + 12, y + 70, cardWidth - 24, 39), product.Description, DepotStyle(12, Color.black));
                Label(new Rect(x + 12, y + 123, cardWidth - 145, 24), "DEBIT $" + price, DepotStyle(12, DepotTeal, true));
                if (EbayButton(new Rect(x + cardWidth - 125, y + 116, 113, 32), pointer, "BUY DRONE", !actor.BankPending && actor.Debit >= price)) ArcadeNetwork.Finance(actor, (byte)(10 + slot), 0);
            }
            if (actor.DroneStock.Length == 0) Label(new Rect(18, top + 150, width - 36, 50), "DELIVERIES ARE CURRENTLY UNAVAILABLE.", DepotStyle(14, DepotBlue));
            Label(new Rect(18, top + 490, width - 36, 28), actor.BankStatus, DepotStyle(12, DepotTeal, true));
            if (EbayLink(new Rect(18, top + 523, 180, 23), pointer, "MICRO-NET HOME", 11)) navigate("http://home.micro/");
        }

        /// <summary>
        /// Clears the category filter, typed text, search and focus. It is called when the browser
        /// resets for a new actor or round.
        /// </summary>
        static void ResetEbayzaar() { ebayRarity = null; ebayInput = ebayQuery = ""; ebaySearchFocused = false; }

        /// <summary>
        /// Matches a listing against the current rarity and search using the item's localized name,
        /// or an empty name when the item index has no definition.
        /// </summary>
        static bool EbayMatches(MarketListing offer)
        {
            var item = ItemCatalog.GetItemDef((ItemIndex)offer.Item);
            return MarketRules.Matches(offer, ebayRarity, ebayQuery, item ? Language.GetString(item.nameToken) : "");
        }

        /// <summary>
        /// Home and other non-list pages are 460 high. List pages are 222 plus 78 per matching
        /// listing, counting at least one, and never under 445. Four matches give 534, and none
        /// gives 445.
        /// </summary>
        static float EbayzaarHeight(ArcadeActor actor, WebPage page)
        {
            if (page.Action != WebAction.MarketBuying && page.Action != WebAction.MarketSelling) return 460;
            var offers = page.Action == WebAction.MarketBuying ? actor.MarketBuying : actor.MarketSelling;
            int visible = 0;
            foreach (MarketListing offer in offers) if (EbayMatches(offer)) visible++;
            return Mathf.Max(445, 222 + Mathf.Max(1, visible) * 78);
        }

        static GUIStyle EbayStyle(int size, Color color, bool bold = false) => new GUIStyle(text)
        { fontSize = size, alignment = TextAnchor.UpperLeft, wordWrap = true, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, normal = { textColor = color } };

        /// <summary>
        /// Underlined text link that turns purple under the pointer. The underline width is
        /// estimated as 0.56·size per character, capped at the rect width, so "HOME" at 11 points
        /// gets about 24.6 pixels.
        /// </summary>
        static bool EbayLink(Rect rect, Vector2 pointer, string caption, int size = 12)
        {
            Color color = rect.Contains(pointer) ? new Color(.48f, 0, .45f) : EbayBlue;
            Label(rect, caption, EbayStyle(size, color));
            Fill(new Rect(rect.x, rect.y + size * 1.12f, Mathf.Min(rect.width, caption.Length * size * .56f), 1), color);
            return Clicked(rect, pointer);
        }

        /// <summary>
        /// Cream bevelled button that turns white on hover and grey when disabled. A disabled
        /// button never reports a click.
        /// </summary>
        static bool EbayButton(Rect rect, Vector2 pointer, string caption, bool enabled = true)
        {
            Bevel(rect, enabled ? rect.Contains(pointer) ? Color.white : EbayCream : Gray);
            GUIStyle style = EbayStyle(12, enabled ? Color.black : Color.gray, true);
            style.alignment = TextAnchor.MiddleCenter;
            Label(rect, caption, style);
            return enabled && Clicked(rect, pointer);
        }

        /// <summary>
        /// Panel with a 2-pixel yellow frame, a cream body and a 22-pixel yellow title strip.
        /// </summary>
        static void EbayPanel(Rect rect, string title)
        {
            Fill(rect, EbayYellow);
            Fill(new Rect(rect.x + 2, rect.y + 2, rect.width - 4, rect.height - 4), EbayCream);
            Fill(new Rect(rect.x + 2, rect.y + 2, rect.width - 4, 22), EbayYellow);
            Label(new Rect(rect.x + 7, rect.y + 3, rect.width - 14, 21), title, EbayStyle(13, Color.black, true));
        }

        /// <summary>
        /// Marketplace page with logo, search bar, navigation links, a category panel and, on wide
        /// views, a debit rail. It shows listing rows on the buying and selling pages and a
        /// featured block on the front page. "buying" pages list what the market buys from the
        /// player, with rows reading PAYS DEBIT and SELL 1, so SELL YOUR ITEMS leads there and BUY
        /// AN ITEM leads to "selling".
        /// </summary>
        static void DrawEbayzaar(ArcadeActor actor, WebPage page, Vector2 pointer, float width, float scroll, Action<string> navigate)
        {
            // Commits the typed text as the query and scrolls to the top. Outside the list pages
            // it also jumps to the selling list so the results are visible.
            void Search()
            {
                ebayQuery = ebayInput.Trim(); browserScroll = 0; ebaySearchFocused = false;
                if (page.Action != WebAction.MarketBuying && page.Action != WebAction.MarketSelling) navigate("http://ebayzaar.micro/selling");
            }
            float top = -scroll, sideWidth = width >= 820 ? 178 : 158, content = sideWidth + 22;
            // The right rail appears only at 820 pixels or wider. The 912-pixel viewport without
            // favourites meets that; the 726-pixel one with favourites does not.
            bool rail = width >= 820;
            float contentWidth = width - content - (rail ? 158 : 20);
            string logo = "ebayzaar"; Color[] colors = { Color.red, new Color(0,0,.6f), new Color(.94f,.72f,0), new Color(.25f,.57f,.05f) };
            // Logo letters cycle through four colours, and every third letter is dropped 3 pixels.
            for (int i = 0; i < logo.Length; i++) Label(new Rect(12 + i * 18, top + 4 + (i % 3 == 0 ? 3 : 0), 27, 43), logo[i].ToString(), EbayStyle(32, colors[i % 4], true));
            Label(new Rect(12, top + 49, sideWidth, 28), "THE PLANET'S ITEM MARKETPLACE", EbayStyle(8, Color.black, true));
            if (EbayLink(new Rect(content, top + 5, 75, 18), pointer, "HOME", 11)) navigate("http://ebayzaar.micro/");
            if (EbayLink(new Rect(content + 85, top + 5, 105, 18), pointer, "MICRO-NET", 11)) navigate("http://home.micro/");
            if (EbayLink(new Rect(content + 200, top + 5, 90, 18), pointer, "SITE GUIDE", 11)) navigate("http://guide.micro/");
            Fill(new Rect(content, top + 29, width - content - 12, 36), EbayYellow);
            Label(new Rect(content + 7, top + 34, 147, 25), "WHAT ARE YOU\nLOOKING FOR?", EbayStyle(10, Color.black, true));
            Rect input = new Rect(content + 154, top + 35, width - content - 242, 23);
            Bevel(input, Color.white, true); if (Clicked(input, pointer)) ebaySearchFocused = true;
            // Typing accepts any non-control character up to 48 characters. Enter searches and
            // Backspace deletes.
            if (ebaySearchFocused && acceptUiInput && Event.current.type == EventType.KeyDown)
            {
                Event key = Event.current;
                if (key.keyCode == KeyCode.Backspace) { if (ebayInput.Length > 0) ebayInput = ebayInput.Substring(0, ebayInput.Length - 1); key.Use(); }
                else if (key.keyCode == KeyCode.Return || key.keyCode == KeyCode.KeypadEnter) { Search(); key.Use(); }
                else if (!char.IsControl(key.character) && key.character != 0 && ebayInput.Length < 48) { ebayInput += key.character; key.Use(); }
            }
            Label(new Rect(input.x + 5, input.y + 3, input.width - 10, 19), ebayInput + (ebaySearchFocused && Time.unscaledTime % 1 < .5f ? "|" : ""), EbayStyle(12, Color.black));
            if (EbayButton(new Rect(width - 80, top + 34, 65, 25), pointer, "FIND IT")) Search();
            if (EbayLink(new Rect(12, top + 79, 100, 20), pointer, "BROWSE", 12)) navigate("http://ebayzaar.micro/");
            if (EbayLink(new Rect(120, top + 79, 155, 20), pointer, "SELL YOUR ITEMS", 12)) navigate("http://ebayzaar.micro/buying");
            if (EbayLink(new Rect(286, top + 79, 145, 20), pointer, "BUY AN ITEM", 12)) navigate("http://ebayzaar.micro/selling");
            Fill(new Rect(12, top + 102, width - 24, 1), new Color(.7f, .7f, .7f));
            EbayPanel(new Rect(12, top + 112, sideWidth - 8, 123), "SPECIALTY SITES");
            if (EbayLink(new Rect(20, top + 140, sideWidth - 24, 19), pointer, "EBAYZAAR HOME", 11)) navigate("http://ebayzaar.micro/");
            if (EbayLink(new Rect(20, top + 164, sideWidth - 24, 19), pointer, "BONZI ONLINE", 11)) navigate("http://bonzi.micro/");
            if (EbayLink(new Rect(20, top + 188, sideWidth - 24, 19), pointer, "FIELD GUIDE", 11)) navigate("http://guide.micro/");
            if (EbayLink(new Rect(20, top + 212, sideWidth - 24, 19), pointer, "MICROGAME LIBRARY", 10)) navigate("http://games.micro/");
            EbayPanel(new Rect(12, top + 247, sideWidth - 8, 174), "CATEGORIES");
            string[] names = { "ALL ITEMS", "WHITE ITEMS", "GREEN ITEMS", "LEGENDARY ITEMS", "YELLOW ITEMS" };
            for (int i = 0; i < names.Length; i++)
            {
                Rect row = new Rect(20, top + 277 + i * 26, sideWidth - 24, 22);
                // Row 0 means all rarities (null), and row i selects rarity i - 1.
                if (i == 0 ? !ebayRarity.HasValue : ebayRarity.HasValue && (int)ebayRarity.Value == i - 1) Fill(row, new Color(1f, .93f, .57f));
                if (EbayLink(row, pointer, names[i], 11)) { ebayRarity = i == 0 ? null : (MarketRarity?)(i - 1); browserScroll = 0; if (page.Action != WebAction.MarketBuying && page.Action != WebAction.MarketSelling) navigate("http://ebayzaar.micro/selling"); }
            }
            if (rail)
            {
                float railX = width - 145;
                Label(new Rect(railX, top + 118, 129, 65), "IF IT'S TIME,\nIT'S ON\nebayzaar", EbayStyle(18, new Color(.6f, .12f, .12f), true));
                EbayPanel(new Rect(railX, top + 193, 133, 110), "DEBIT ACCOUNT");
                Label(new Rect(railX + 8, top + 224, 117, 40), "DEBIT\n$" + actor.Debit, EbayStyle(14, Color.black, true));
                Label(new Rect(railX + 5, top + 316, 128, 75), "SPARE GEAR?\nFIND A BUYER.\n\nNEED GEAR?\nBROWSE THE FINDS.", EbayStyle(11, Color.black));
            }
            Fill(new Rect(content, top + 112, contentWidth, 47), EbayBlue);
            Label(new Rect(content + 7, top + 118, contentWidth * .32f - 10, 36), "WELCOME,\nMICRO-GAMER", EbayStyle(12, Color.white, true));
            float x = content + contentWidth * .32f, buttonWidth = (contentWidth * .68f - 15) / 2;
            if (EbayButton(new Rect(x, top + 119, buttonWidth, 32), pointer, "SELL YOUR ITEMS")) navigate("http://ebayzaar.micro/buying");
            if (EbayButton(new Rect(x + buttonWidth + 5, top + 119, buttonWidth, 32), pointer, "BUY AN ITEM")) navigate("http://ebayzaar.micro/selling");
            if (page.Action == WebAction.MarketBuying || page.Action == WebAction.MarketSelling)
            {
                bool buying = page.Action == WebAction.MarketBuying;
                var offers = buying ? actor.MarketBuying : actor.MarketSelling;
                Fill(new Rect(content, top + 169, contentWidth, 25), EbayYellow);
                Label(new Rect(content + 6, top + 172, contentWidth - 12, 22), (buying ? "BUYING" : "SELLING") + "  |  " + offers.Length + " OFFERS THIS STAGE", EbayStyle(12, Color.black, true));
                DrawEbayRows(actor, buying, pointer, content, contentWidth, top + 203);
            }
            else
            {
                EbayPanel(new Rect(content, top + 169, contentWidth, 168), "GEAR UP FOR PETRICHOR V");
                var offers = actor.MarketSelling;
                // The front page features the first three selling offers, or fewer if fewer exist,
                // each in an equal-width column.
                for (int shown = Mathf.Min(3, offers.Length), column = 0; column < shown; column++)
                {
                    var def = ItemCatalog.GetItemDef((ItemIndex)offers[column].Item);
                    float columnWidth = contentWidth / Mathf.Max(1, shown), itemX = content + columnWidth * column;
                    NativeItemIcons.Draw(new Rect(itemX + columnWidth / 2 - 26, top + 204, 52, 52), def);
                    Label(new Rect(itemX + 8, top + 264, columnWidth - 16, 37), def ? Language.GetString(def.nameToken).ToUpperInvariant() : "ITEM", EbayStyle(11, Color.black));
                    Label(new Rect(itemX + 8, top + 303, columnWidth - 16, 20), "$" + offers[column].Price, EbayStyle(12, EbayBlue, true));
                }
                Fill(new Rect(content, top + 348, contentWidth, 25), EbayYellow);
                Label(new Rect(content + 7, top + 351, contentWidth - 14, 21), "WANTED: YOUR SPARE ITEMS", EbayStyle(13, EbayBlue, true));
                Label(new Rect(content + 7, top + 385, contentWidth - 14, 48), "FIND BUYERS FOR YOUR ITEMS.\nNEW OFFERS ARRIVE EACH STAGE.", EbayStyle(12, Color.black));
            }
        }

        /// <summary>
        /// Draws one 78-pixel row per listing, with icon, name, rarity, owned count, price and a
        /// trade button. Selling to the market sends -1000 - index and buying sends -1100 - index.
        /// index is the position in the full list even when filtering hides rows. filter is false
        /// on authored pages, which show every listing.
        /// </summary>
        static void DrawEbayRows(ArcadeActor actor, bool buying, Vector2 pointer, float x, float width, float y, bool filter = true)
        {
            var offers = buying ? actor.MarketBuying : actor.MarketSelling;
            bool drawn = false;
            for (int offerIndex = 0; offerIndex < offers.Length; offerIndex++)
            {
                MarketListing offer = offers[offerIndex];
                if (filter && !EbayMatches(offer)) continue;
                drawn = true;
                var item = ItemCatalog.GetItemDef((ItemIndex)offer.Item);
                int owned = actor.Body.inventory ? actor.Body.inventory.GetItemCountPermanent((ItemIndex)offer.Item) : 0;
                Fill(new Rect(x, y, width, 70), EbayCream);
                Fill(new Rect(x, y + 70, width, 1), EbayYellow);
                Fill(new Rect(x + 5, y + 6, 56, 56), new Color(.16f, .16f, .2f));
                NativeItemIcons.Draw(new Rect(x + 8, y + 9, 50, 50), item);
                Label(new Rect(x + 70, y + 4, width - 213, 37), item ? Language.GetString(item.nameToken).ToUpperInvariant() : "ITEM", EbayStyle(12, EbayBlue, true));
                Label(new Rect(x + 70, y + 44, width - 213, 20), offer.Rarity.ToString().ToUpperInvariant() + " | OWNED " + owned, EbayStyle(10, Color.black));
                float buttonX = x + width - 132;
                Label(new Rect(buttonX, y + 3, 126, 23), (buying ? "PAYS DEBIT " : "DEBIT ") + "$" + offer.Price, EbayStyle(10, Color.black, true));
                string caption = offer.Completed ? (buying ? "FULFILLED" : "SOLD OUT") : buying ? "SELL 1" : "BUY 1";
                // The button is enabled when no bank request is pending and the listing's CanTrade
                // accepts the actor's debit and owned count.
                if (EbayButton(new Rect(buttonX, y + 30, 126, 31), pointer, caption, !actor.BankPending && offer.CanTrade(buying, actor.Debit, owned)))
                    ArcadeNetwork.Send(actor, (buying ? -1000 : -1100) - offerIndex);
                y += 78;
            }
            if (!drawn) Label(new Rect(x + 8, y, width - 16, 40), "NO MATCHING LISTINGS.", EbayStyle(14, Color.black));
        }
    }
}
