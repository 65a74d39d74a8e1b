/*
 * Steers the local player, or the creature whose saddle they control, along painted paths while
 * auto-running or riding. It also adds a toggled auto-sprint and scales mount speed and stamina
 * use by how many occupied saddles are nearby. On each steering pass Update calls
 * CalculateMoveDir, which fans yaw angles out from the facing direction and probes each with
 * CountPathWeight; that calls CollissionDetected for every step to raycast for obstacles, ground,
 * slope and paint colour. CheckPath then nudges the chosen direction away from obstacles close on
 * either side, and Update writes the result into the saddle's control direction or the player's
 * move direction. The Harmony patches read static state set here: IsSprint and IsExhausted for
 * running, m_mount and m_fellowRiderCount for mount speed and stamina.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using HarmonyLib;

using Jotunn.Utils;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Entities;

namespace AutoFollowPath
{
    /// <summary>
    /// Plugin entry point, loaded after Jotunn; NotEnforced lets peers connect whether or not they
    /// have the mod installed.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.Minor)]
    internal class AutoFollowPath : BaseUnityPlugin
    {
        public const string PluginGUID = "org.bepinex.plugins.bid.autofollowpath";
        public const string PluginName = "AutoFollowPath";
        public const string PluginVersion = "1.6.0";
        /// <summary>
        /// Flipped by the Player.Update prefix on the sprint key; the SetControls prefix forces
        /// running only while it is true.
        /// </summary>
        private static bool IsSprint = false;
        /// <summary>
        /// Keyed by the plugin GUID so that UnpatchSelf in OnDestroy removes only the patches
        /// applied by PatchAll here.
        /// </summary>
        private readonly Harmony harmony = new Harmony(PluginGUID);
        /// <summary>
        /// Exhaustion latch: once set, forced running stays off until stamina is back to full, or
        /// until sprint is toggled off.
        /// </summary>
        private static bool IsExhausted = false;


        /// <summary>
        /// Layers that can block a probe step or serve as ground under it when on foot.
        /// </summary>
        public static string[] mask_default = new string[]
        {
            "piece",
            "terrain",
            "piece_nonsolid",
            "static_solid",
            "Default",
            "vehicle",
            "pathblocker",
            "character",
        };

        /// <summary>
        /// Same layers without "character", so other characters neither block nor support probe
        /// steps while mounted.
        /// </summary>
        public static string[] mask_riding = new string[]
        {
            "piece",
            "terrain",
            "piece_nonsolid",
            "static_solid",
            "Default",
            "vehicle",
            "pathblocker",
        };

        public static CustomLocalization Localization = LocalizationManager.Instance.GetLocalization();

        // CONFIG OPTIONS
        public static ConfigEntry<bool> GlobalSprintToggleConfig;
        public static ConfigEntry<float> StaminaMinThresholdConfig;
        /// <summary>
        /// Steering interval in milliseconds; Update divides it by 1000 to reload m_updateTimer in
        /// seconds.
        /// </summary>
        public static ConfigEntry<int> UpdateTimeMillisConfig;
        public static ConfigEntry<int> MaxAngleConfig;
        public static ConfigEntry<int> NumAnglesConfig;
        public static ConfigEntry<int> MaxDistanceConfig;
        /// <summary>
        /// Steps per probe; CalculateMoveDir also uses it as the threshold a probe must beat, so
        /// only a probe with no blocked step counts as success.
        /// </summary>
        public static ConfigEntry<int> PathPointsConfig;
        public static ConfigEntry<float> PathToleranceConfig;
        public static ConfigEntry<float> AngleWeightFactorConfig;
        public static ConfigEntry<float> DistanceWeightFactorConfig;
        /// <summary>
        /// Minimum run-to-rise ratio a step may have; a step whose horizontal length divided by its
        /// height change falls below this is blocked.
        /// </summary>
        public static ConfigEntry<float> MaxInclineConfig;
        public static ConfigEntry<bool> PavedOnlyConfig;
        public static ConfigEntry<bool> EnabledConfig;
        public static ConfigEntry<bool> VisualDebugConfig;
        public static ConfigEntry<float> HeightmapSearchRadiusConfig;
        public static ConfigEntry<float> RaycastHeightConfig;
        public static ConfigEntry<float> CollissionHeightIncreaseConfig;
        public static ConfigEntry<float> CollissionRayLengthDownConfig;
        public static ConfigEntry<float> NearCollissionDetectionAngleConfig;
        public static ConfigEntry<float> NearCollissionCorrectionAngleConfig;
        public static ConfigEntry<float> NearCollissionDetectionLengthScaleConfig;
        /// <summary>
        /// Multiplies the number of steps, not their length, so with the default 2 a mounted probe
        /// reaches twice as far.
        /// </summary>
        public static ConfigEntry<float> RidingDistanceFactorConfig;
        public static ConfigEntry<bool> NearCollissionDetectionEnabledConfig;
        public static ConfigEntry<float> MountSpeedModifierFactorConfig;
        public static ConfigEntry<float> MountSpeedGroupModifierFactorConfig;
        public static ConfigEntry<float> MaxMountSpeedGroupModifierFactorConfig;
        public static ConfigEntry<float> MountStaminaModifierFactorConfig;
        public static ConfigEntry<float> MountStaminaGroupModifierFactorConfig;
        public static ConfigEntry<float> MaxMountStaminaGroupModifierFactorConfig;
        public static ConfigEntry<int> FellowRiderDistanceConfig;

        // AUTO SPRINT INPUTS
        public static ConfigEntry<KeyboardShortcut> AutoSprintShortcut;
        /// <summary>
        /// Registered with InputManager in AddInputs; the Player.Update prefix polls it by its Name
        /// alongside the raw shortcut.
        /// </summary>
        public static ButtonConfig AutoSprintButtonConfig;

        /// <summary>
        /// Seconds until the next steering pass; starting at 0 means the first eligible frame
        /// steers at once.
        /// </summary>
        private float m_updateTimer = 0;

        /// <summary>
        /// Debug record of probe steps: outer key is the yaw angle probed, inner key the step
        /// index. CalculateMoveDir clears it, and with VisualDebug on each angle's list must exist
        /// before CountPathWeight indexes it.
        /// </summary>
        private static SortedList<float, SortedList<int, DebugObject>> rayCasts = new SortedList<float, SortedList<int, DebugObject>>();
        /// <summary>
        /// Line renderers created for debug drawing; Update destroys them, with their materials, at
        /// the start of the next enabled frame.
        /// </summary>
        private static List<LineRenderer> lineRendererList = new List<LineRenderer>();
        private static List<GameObject> textList = new List<GameObject>();
        /// <summary>
        /// Character carrying the saddle the local player controls; reset to null on every steering
        /// pass and only boosted by the speed patch while it has a rider.
        /// </summary>
        private static Character m_mount = null;
        /// <summary>
        /// Occupied saddles near the local player minus one, refreshed on every steering pass and
        /// read by both mount patches.
        /// </summary>
        private static int m_fellowRiderCount = 0;


        /// <summary>
        /// Record of one probe step, filled by CountPathWeight and CollissionDetected and drawn by
        /// VisualDebug.
        /// </summary>
        internal class DebugObject
        {
            public Vector3 source;
            public Vector3 target;
            public float weight;
            /// <summary>
            /// Set when the ground under the step lacks the required path paint.
            /// </summary>
            public bool colorError;
            /// <summary>
            /// Set when there is no ground within reach, the step is too steep, it descends too
            /// steeply, or it lands on a non-piece object off layer 11.
            /// </summary>
            public bool slopeError;
            public Color targetColor;
            public float targetHeight;
            /// <summary>
            /// Set by CountPathWeight for a blocked step that has neither colour nor slope error,
            /// i.e. an obstacle.
            /// </summary>
            public bool collission;
            public bool onStructure;
            /// <summary>
            /// Marks steps from CheckPath's side probes, which VisualDebug draws yellow.
            /// </summary>
            public bool isCheck;
            public bool succeeded;
        }

        /// <summary>
        /// Prefix on Player.SetControls that can turn the run flag on before the game applies it.
        /// </summary>
        [HarmonyPatch(typeof(Player), "SetControls")]
        public class Player_SetControls_patch
        {
            static void Prefix(Player __instance, ref bool run, Vector3 movedir)
            {
                if (IsSprint)
                {

                    // Forcing happens only in auto-run, unless GlobalSprintToggle extends it to
                    // normal movement.
                    if (GlobalSprintToggleConfig.Value || __instance.m_autoRun)
                    {
                        // The latch clears only at full stamina, so sprint resumes after a full
                        // recovery rather than at the threshold.
                        if (IsExhausted && __instance.m_stamina >= __instance.m_maxStamina)
                        {
                            IsExhausted = false;
                        }

                        // With threshold 30 and max 100: stamina 29 sets the latch and stops
                        // forcing; run is not forced again until stamina reaches 100.
                        if (!IsExhausted && __instance.m_stamina > StaminaMinThresholdConfig.Value)
                        {
                            run = true;
                        }
                        else
                        {
                            IsExhausted = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Postfix that scales the mount's run speed factor after the game computes it.
        /// </summary>
        [HarmonyPatch(typeof(Character), "GetRunSpeedFactor")]
        class Character_GetRunSpeedFactor_patch
        {
            private static void Postfix(Character __instance, ref float __result)
            {
                // Only m_mount, the creature the local player's saddle controls, is affected, and
                // only while someone rides it.
                if (__instance == m_mount && __instance.HaveRider())
                {

                    __result *= MountSpeedModifierFactorConfig.Value;
                    // With a per-rider factor of 0.1 and 3 fellow riders the group factor is 0.3
                    // and speed is multiplied by 1.3; 15 riders give 1.5, capped at 1, so speed
                    // doubles.
                    float groupFactor = MountSpeedGroupModifierFactorConfig.Value * m_fellowRiderCount;
                    if (groupFactor > MaxMountSpeedGroupModifierFactorConfig.Value) groupFactor = MaxMountSpeedGroupModifierFactorConfig.Value;
                    __result *= 1 + groupFactor;
                }
            }
        }

        /// <summary>
        /// Prefix that rescales the stamina amount for every saddle's UseStamina call, not only the
        /// local mount's.
        /// </summary>
        [HarmonyPatch(typeof(Sadle), "UseStamina")]
        class Sadle_UseStamina_patch
        {
            private static void Prefix(ref float v)
            {
                // With base 1, per-rider 0.1 and 5 fellow riders, v is multiplied by 1 - 0.5 =
                // 0.5; the default cap of 0.9 keeps at least a tenth of the cost.
                v *= MountStaminaModifierFactorConfig.Value;
                float groupFactor = MountStaminaGroupModifierFactorConfig.Value * m_fellowRiderCount;
                if (groupFactor > MaxMountStaminaGroupModifierFactorConfig.Value) groupFactor = MaxMountStaminaGroupModifierFactorConfig.Value;
                v *= 1 - groupFactor;
            }
        }


        /// <summary>
        /// Paved paint always counts as path; dirt paint counts only when PavedOnly is off.
        /// </summary>
        private static bool IsPath(Color color)
        {
            if (ColorsAreEqual(color, Heightmap.m_paintMaskPaved) || (!PavedOnlyConfig.Value && ColorsAreEqual(color, Heightmap.m_paintMaskDirt)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Channel-by-channel match within PathTolerance; all four channels, alpha included, must
        /// be within range.
        /// </summary>
        private static bool ColorsAreEqual(Color color1, Color color2)
        {
            float tolerance = PathToleranceConfig.Value;

            return Mathf.Abs(color1.r - color2.r) <= tolerance &&
                   Mathf.Abs(color1.g - color2.g) <= tolerance &&
                   Mathf.Abs(color1.b - color2.b) <= tolerance &&
                   Mathf.Abs(color1.a - color2.a) <= tolerance;
        }

        /// <summary>
        /// Tests one probe step from lastPosition to targetPosition and returns true if it is
        /// blocked, recording why in dobj. It casts a ray between the two raised points, drops a
        /// vertical ray to find the landing ground, then checks for missing ground, incline, paint
        /// colour and whether a non-terrain surface is a piece. heightDiff returns the landing
        /// height relative to the previous ground height so the caller can follow terrain.
        /// </summary>
        private static bool CollissionDetected(Vector3 targetPosition, float lastHeight, float targetHeight, Vector3 lastPosition, Vector3 direction, float pathLength, out float heightDiff, DebugObject dobj, bool noPathCheck = false)
        {
            int mask = LayerMask.GetMask(mask_default);
            // When riding, the mask without "character" is used.
            if (IsRiding())
            {
                mask = LayerMask.GetMask(mask_riding);
            }

            heightDiff = 0;
            float raycastHeight = RaycastHeightConfig.Value;
            // Both ends are lifted RaycastHeight above their ground heights, and direction and
            // pathLength are recomputed from them, so the incoming values are ignored and the ray
            // follows the slope between steps.
            lastPosition.y = lastHeight + raycastHeight;
            targetPosition.y = targetHeight + raycastHeight;
            direction = targetPosition - lastPosition;
            direction.Normalize();
            pathLength = Vector3.Distance(lastPosition, targetPosition);

            // A hit here is an obstacle on the way; its point becomes the base for the downward
            // probe instead of the target.
            bool hit = Physics.Raycast(lastPosition, direction, out RaycastHit cHit, pathLength, mask);
            Vector3 verticalSource = targetPosition;

            if (hit)
            {
                verticalSource = cHit.point;
            }

            // The downward ray starts CollissionHeightIncrease above the base and 0.005 along the
            // direction, pushing it just past a hit surface so it lands on top rather than on the
            // face struck.
            verticalSource.y += CollissionHeightIncreaseConfig.Value;
            verticalSource += (direction * 0.005f);

            RaycastHit hit2;
            // Finds the ground under the step within CollissionRayLengthDown.
            bool verticalCollission = Physics.Raycast(verticalSource, Vector3.down, out hit2, CollissionRayLengthDownConfig.Value, mask);

            // Draws the downward probe in black for this frame.
            if (VisualDebugConfig.Value)
            {
                GameObject LineObj = new GameObject("Line");
                LineRenderer lr = LineObj.AddComponent<LineRenderer>();
                lr.material = new Material(Shader.Find("Legacy Shaders/Particles/Alpha Blended Premultiply"));
                lr.startColor = Color.black;
                lr.endColor = Color.black;
                lr.startWidth = 0.02f;
                lr.endWidth = 0.02f;
                lr.positionCount = 2;
                lr.useWorldSpace = true;
                lr.SetPosition(0, verticalSource);
                lr.SetPosition(1, verticalSource + (Vector3.down * CollissionRayLengthDownConfig.Value));
                lineRendererList.Add(lr);
            }
            // No ground found within reach: the step is treated as a drop, the debug target is
            // lowered by the ray length, and the step is blocked.
            if (!verticalCollission)
            {
                dobj.slopeError = true;
                dobj.target.y -= CollissionRayLengthDownConfig.Value;
                return true;
            }

            // If the downward ray lands below the horizontal hit point, the ray's start is used as
            // the landing height instead, which makes the step read as a climb of
            // CollissionHeightIncrease.
            if(hit && hit2.point.y < cHit.point.y)
            {
                hit2.point = verticalSource;
            }
            // Height change from the previous ground height (lastPosition was raised by
            // raycastHeight, so it is subtracted back out) to the landing point.
            heightDiff = hit2.point.y - (lastPosition.y - raycastHeight);
            // When the horizontal ray hit something, the incline uses the distance to that hit
            // instead of the full step.
            float realPathLength = pathLength;
            if (hit)
            {
                realPathLength = cHit.distance;
            }

            // With MaxInclineRatio 1 and a 0.8 step: a rise of 1.0 gives 0.8 < 1 and blocks; a
            // rise of 0.5 gives 1.6 and passes. A zero change always passes.
            if (heightDiff != 0 && realPathLength / Math.Abs(heightDiff) < MaxInclineConfig.Value)
            {
                dobj.target = hit2.point;
                dobj.targetHeight = dobj.target.y;

                // A steep descent is also blocked but flagged as a slope error.
                if(heightDiff < 0)
                {
                    dobj.slopeError = true;
                }

                return true;
            }

            // Ground on layer 11 has its paint colour checked; ground on any other layer passes
            // only if it belongs to a Piece.
            if (hit2.collider.gameObject.layer == 11)
            {
                // The colour is sampled at the raised target position, not at the landing point.
                Color hitColor = GetHitColor(targetPosition, out _);
  
                dobj.targetColor = hitColor;

                // With noPathCheck the colour is only recorded; unpainted ground does not block.
                if (!noPathCheck)
                {
                    if (!IsPath(hitColor))
                    {
                        dobj.colorError = true;
                        return true;
                    }
                }
            }
            else
            {
                // Ground that is not part of a Piece blocks the step and is flagged as a slope
                // error.
                if (hit2.collider.gameObject.GetComponentInParent<Piece>() == null)
                {
                    dobj.target = hit2.point;
                    dobj.targetHeight = dobj.target.y;
                    dobj.slopeError = true;
                    return true;
                }
            }


            // Ground found, incline within limit, and either path paint, paint check skipped, or a
            // piece underfoot: the step is walkable.
            return false;
        }

        /// <summary>
        /// Walks steps along direction from startPoint until one is blocked and returns the index
        /// where it stopped: the blocked step's index, or the step count plus one if none blocked.
        /// With 10 steps, a block at step 4 returns 4 and a clear probe returns 11. The angle and
        /// distance weights it sums only reach dobj.weight for debug display. dobj returns the last
        /// step examined.
        /// </summary>
        private static float CountPathWeight(Vector3 startPoint, Vector3 direction, float angle, out DebugObject dobj, int to = 0, bool isCheck = false, bool noPathCheck = false)
        {
            int from = 1;
            int targetSteps = to;
            int normalSteps = PathPointsConfig.Value;

            // to == 0 means use the default step count; CheckPath passes 1 to test a single step.
            if(targetSteps == 0)
            {
                targetSteps = PathPointsConfig.Value;
                if (IsRiding() && !isCheck)
                {
                    // A mounted main probe gets more steps: 10 * 2 = 20.
                    targetSteps = (int)(targetSteps * RidingDistanceFactorConfig.Value);
                }
            }
            
           
            float currentPathWeight = 0;
            // Step length comes from the unscaled PathPoints, e.g. 8 / 10 = 0.8, so 20 mounted
            // steps reach 16 instead of 8.
            float pointDist = (float)MaxDistanceConfig.Value / normalSteps;
            Vector3 lastPosition = startPoint;

            float lastTargetHeight = startPoint.y;
            float lastHeight = lastTargetHeight;
            float heightDiff = 0;
            dobj = new DebugObject();
            if (isCheck)
            {
                // Side probes may lengthen or shorten their step by
                // NearCollissionDetectionLengthScale.
                pointDist *= NearCollissionDetectionLengthScaleConfig.Value;
            }
            int i;
            for (i = from; i <= targetSteps; i++)
            {
                Vector3 targetPosition = startPoint + direction * (i * pointDist);
                // Each target starts at the start height plus all climbing so far, so the guess
                // tracks the terrain followed so far.
                lastTargetHeight = targetPosition.y += heightDiff;
                dobj = new DebugObject();
                if (isCheck)
                {
                    dobj.isCheck = true;
                }
                dobj.target = targetPosition;
                dobj.weight = 0;
                dobj.targetHeight = lastTargetHeight;
                
                // The pointDist passed here is replaced inside CollissionDetected by the distance
                // between the raised endpoints.
                bool blocked = CollissionDetected(targetPosition, lastHeight, lastTargetHeight, lastPosition, direction, pointDist, out float stepHeightDiff, dobj, noPathCheck);
                if (blocked)
                {
                    
                    if (VisualDebugConfig.Value)
                    {
                        // A blocked step with no colour or slope error is marked as an obstacle
                        // for the debug colours.
                        if(!dobj.slopeError && !dobj.colorError) dobj.collission = true;

                        // Remove-then-add overwrites an earlier entry for this step, because
                        // SortedList.Add throws on duplicate keys.
                        if (rayCasts[angle].ContainsKey(i))
                        {
                            rayCasts[angle].Remove(i);
                        }

                        rayCasts[angle].Add(i, dobj);
                    }
                    // The loop stops at the first blocked step, leaving i at its index as the
                    // return value.
                    break;
                }
                // The landing height change is folded into this step's target, the running height
                // and the offset applied to later steps.
                dobj.target.y += stepHeightDiff;
                lastTargetHeight += stepHeightDiff;
                heightDiff += stepHeightDiff;

                
                // Weights favour small angles and near steps, each clamped to 0..1. With MaxAngle
                // 90, factor 0.3 and 45 degrees: 1 - 45/90*0.3 = 0.85. At step 5 of 0.8 with
                // MaxDistance 8 and factor 0.5: 1 - 4/8*0.5 = 0.75.
                float angleFactor = 1 - Math.Abs(Vector3.Angle(direction, Player.m_localPlayer.transform.forward)) / MaxAngleConfig.Value * AngleWeightFactorConfig.Value;
                float distanceFactor = 1 - (i * pointDist) / MaxDistanceConfig.Value * DistanceWeightFactorConfig.Value;
                angleFactor = Mathf.Clamp01(angleFactor);
                distanceFactor = Mathf.Clamp01(distanceFactor);
                currentPathWeight += angleFactor + distanceFactor;
                if (VisualDebugConfig.Value)
                {
                    dobj.weight = currentPathWeight;
                    if(rayCasts[angle].ContainsKey(i))
                    {
                        rayCasts[angle].Remove(i);
                    }

                    rayCasts[angle].Add(i, dobj);
                }
                // This step becomes the base for the next ray.
                lastHeight = lastTargetHeight;
                lastPosition = targetPosition;
            }

            // i is at least 1 even when no step runs, because the loop counter starts there.
            return i;
        }


        /// <summary>
        /// True only when the controller, by default the local player's, is a Sadle; other doodad
        /// controllers count as not riding. The default path needs Player.m_localPlayer to be set.
        /// </summary>
        private static bool IsRiding(IDoodadController controller = null)
        {
            

            if(controller == null)
            {
                controller = Player.m_localPlayer.m_doodadController;
            }
            if(controller == null)
            {
                return false;
            }

            if (controller is Sadle)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Probes start from the player, or from the controlled mount's position and facing while
        /// riding.
        /// </summary>
        private static Vector3 GetStartPoint(out Vector3 lookDir)
        {
            Vector3 startPoint = Player.m_localPlayer.transform.position;
            lookDir = Player.m_localPlayer.transform.forward;
            if (IsRiding())
            {
                Component component = Player.m_localPlayer.m_doodadController.GetControlledComponent();
                startPoint = component.transform.position;
                lookDir = component.transform.forward;
            }

            return startPoint;
        }

        /// <summary>
        /// Picks the move direction in up to two passes over a fan of yaw angles around the facing
        /// direction, stopping at the first probe with no blocked step. The first pass requires
        /// path paint; if no probe there succeeds, the second ignores paint and keeps the longest
        /// probe. The result then goes through CheckPath, which skips paint checks when neither
        /// pass succeeded.
        /// </summary>
        private static Vector3 CalculateMoveDir()
        {
            Vector3 lookDir;
            Vector3 startPoint = GetStartPoint(out lookDir);

            Vector3 bestDirection = lookDir;
            float bestWeight = 0;
            float bestAngle = 0;
            DebugObject bestDo = null;
            // The success threshold equals the probe's step count (doubled by default when
            // riding), so only a probe returning count + 1, no blocked step, exceeds it.
            int minWeight = PathPointsConfig.Value;
            rayCasts.Clear();

            if (IsRiding())
            {
                minWeight = (int)(minWeight * RidingDistanceFactorConfig.Value);
            }

            // With MaxAngle 90 and NumAngles 10 the step is 9 degrees and angles are tried as 0,
            // -9, 9, -18, 18 and so on up to ±81.
            float stepAngle = ((float)MaxAngleConfig.Value / NumAnglesConfig.Value);
            bool success = false;
            for (int j = 0; j < NumAnglesConfig.Value; j++)
            {
                for (int k = -1; k <= 1; k += 2)
                {
                    // k flips the sign so each angle is tried first on one side, then on the
                    // other.
                    float angle = (j * stepAngle) * k;
                    Quaternion rotation = Quaternion.Euler(0, angle, 0);

                    Vector3 direction = rotation * lookDir;
                    // Flattening keeps probes horizontal even if the facing direction tilts.
                    direction.y = 0; 
                    direction.Normalize();

                    if (VisualDebugConfig.Value)
                    {
                        rayCasts.Add(angle, new SortedList<int, DebugObject>());
                    }

                    DebugObject dobj;
                    // Every probe returns at least 1, beating the initial 0, so bestDo is always
                    // set after the first probe.
                    float weight = CountPathWeight(startPoint, direction, angle, out dobj);

                    if (weight > bestWeight)
                    {
                        bestWeight = weight;
                        bestDirection = direction;
                        bestAngle = angle;
                        bestDo = dobj;
                        // A probe with no blocked step ends the search at once; the outer check
                        // repeats the break.
                        if (bestWeight > minWeight)
                        {
                            break;
                        }
                    }

                    // Angle 0 is probed once, since -0 and +0 give the same direction.
                    if (j == 0)
                    {
                        break;
                    }
                }

                if (bestWeight > minWeight)
                {
                    break;
                }
            }

            success = bestWeight > minWeight;
            if (!success)
            {
                // Fallback without paint checks; bestWeight carries over from the first pass, so a
                // direction is replaced only by a strictly longer probe.
                for (int j = 0; j < NumAnglesConfig.Value; j++)
                {
                    for (int k = -1; k <= 1; k += 2)
                    {
                        float angle = (j * stepAngle) * k;
                        Quaternion rotation = Quaternion.Euler(0, angle, 0);

                        Vector3 direction = rotation * lookDir;
                        direction.y = 0;
                        direction.Normalize();

                        if (VisualDebugConfig.Value && !rayCasts.ContainsKey(angle))
                        {
                            rayCasts.Add(angle, new SortedList<int, DebugObject>());
                        }

                        DebugObject dobj;
                        float weight = CountPathWeight(startPoint, direction, angle, out dobj, 0, false, true);

                        if (weight > bestWeight)
                        {
                            bestWeight = weight;
                            bestDirection = direction;
                            bestAngle = angle;
                            bestDo = dobj;
                            if (bestWeight > minWeight)
                            {
                                break;
                            }
                        }

                        if (j == 0)
                        {
                            break;
                        }
                    }

                    if (bestWeight > minWeight)
                    {
                        break;
                    }
                }
            }

            // If the winner is the facing direction and it failed on paint, the facing direction
            // is kept; CheckPath's result is discarded here, and with VisualDebug on it still
            // records its side probes.
            if (bestDirection == lookDir && bestDo.colorError)
            {
                CheckPath(startPoint, bestDirection, bestAngle, !success);
                return lookDir;
            }

            return CheckPath(startPoint, bestDirection, bestAngle, !success);

            
        }

        /// <summary>
        /// Rotates a direction by the yaw angle and flattens it to the horizontal plane.
        /// </summary>
        private static Vector3 CalcDirection(Vector3 direction, float angle)
        {
            Quaternion rotation = Quaternion.Euler(0, angle, 0);
            Vector3 newDir = rotation * direction;
            newDir.y = 0;
            newDir.Normalize();
            return newDir;
        }

        /// <summary>
        /// Tests one step to each side at ±NearCollissionDetectionAngle and steers away from a side
        /// that is blocked. A single-step probe returns 1 when that step is blocked and 2 when
        /// clear, so weight &lt;= 1 means blocked right away.
        /// </summary>
        private static Vector3 CheckPath(Vector3 startPoint, Vector3 direction, float angle, bool noPathCheck = false)
        {
            if (!NearCollissionDetectionEnabledConfig.Value)
            {
                return direction;
            }

            // These angles are also the debug keys even though they are relative to the chosen
            // direction, not to the facing direction.
            float angleLeft = -1 * NearCollissionDetectionAngleConfig.Value;
            float angleRight = NearCollissionDetectionAngleConfig.Value;

            Vector3 leftDir = CalcDirection(direction, angleLeft);
            Vector3 rightDir = CalcDirection(direction, angleRight);

            if (VisualDebugConfig.Value)
            {
                if (!rayCasts.ContainsKey(angleLeft))
                {
                    rayCasts.Add(angleLeft, new SortedList<int, DebugObject>());
                }

                if (!rayCasts.ContainsKey(angleRight))
                {
                    rayCasts.Add(angleRight, new SortedList<int, DebugObject>());
                }
            }

            DebugObject dobj;
            // Both calls share dobj, so it ends up holding the right-hand probe's last step.
            float leftWeight = CountPathWeight(startPoint, leftDir, angleLeft, out dobj, 1, true, noPathCheck);
            float rightWeight = CountPathWeight(startPoint, rightDir, angleRight, out dobj, 1, true, noPathCheck);

            // Left blocked and right clear: turn right by the correction angle (positive yaw).
            if (leftWeight <= 1 && rightWeight > 1)
            {
                return CalcDirection(direction, NearCollissionCorrectionAngleConfig.Value);
            }
            else if (rightWeight <= 1 && leftWeight > 1)
            {
                return CalcDirection(direction, -NearCollissionCorrectionAngleConfig.Value);
            }
            else if (rightWeight <= 1 && leftWeight <= 1)
            {
                // Both sides blocked: reverse.
                return CalcDirection(direction, -180);
            }

            

            // Both clear leaves the direction unchanged.
            return direction;


        }

        /// <summary>
        /// Samples paint under point on every heightmap within the search radius, returning the
        /// first colour that counts as path. Otherwise it returns the last colour sampled, or
        /// m_paintMaskNothing if no heightmap was found; h is the last heightmap examined.
        /// </summary>
        private static Color GetHitColor(Vector3 point, out Heightmap h)
        {
            List<Heightmap> heightmaps = new List<Heightmap>();
            Heightmap.FindHeightmap(point, HeightmapSearchRadiusConfig.Value, heightmaps);
            Color color = Heightmap.m_paintMaskNothing;
            h = null;
            foreach (Heightmap heightmap in heightmaps)
            {
                // The world point is converted to the heightmap's vertex grid before reading its
                // paint mask.
                heightmap.WorldToVertex(point, out var x, out var y);
                color = heightmap.GetPaintMask(x, y);
                h = heightmap;
                if (IsPath(color))
                {
                    return color;
                }
            }

            return color;
        }

        /// <summary>
        /// Config entries are bound before PatchAll, so no patched method reads a null entry.
        /// </summary>
        private void Awake()
        {
            Jotunn.Logger.LogInfo($"{PluginName} has landed");

            CreateConfigValues();
            AddInputs();

            harmony.PatchAll();
            // The handler removes itself, so it runs once.
            CreatureManager.OnVanillaCreaturesAvailable += ModifyAndCloneVanillaCreatures;
        }

        private void OnDestroy()
        {
            // Removes only the patches made under this plugin's GUID.
            harmony.UnpatchSelf();
        }

        /// <summary>
        /// Binds the sprint shortcut in the config file and registers a Jotunn button that wraps
        /// it.
        /// </summary>
        private void AddInputs()
        {
            // Add key bindings
            AutoSprintShortcut = Config.Bind("Client config", "AutoSprint", new KeyboardShortcut(KeyCode.LeftShift), new ConfigDescription("keycode to toggle sprint"));

            // Add keybind button
            AutoSprintButtonConfig = new ButtonConfig
            {
                Name = "AutoSprint",
                ShortcutConfig = AutoSprintShortcut,
                HintToken = "sprint",
                ActiveInCustomGUI = true,
                ActiveInGUI = true
            };
            InputManager.Instance.AddButton(PluginGUID, AutoSprintButtonConfig);
        }

        private void CreateConfigValues()
        {
            // Every change to a bound entry is written to the config file immediately.
            Config.SaveOnConfigSet = true;

            GlobalSprintToggleConfig = Config.Bind("Client config", "GlobalSprintToggle", false, new ConfigDescription("Only sprint in autorun mode, or also in normal run mode (global)"));
            StaminaMinThresholdConfig = Config.Bind("Client config", "StaminaMinThreshold", 30f, new ConfigDescription("Stop sprinting if stamina is below this value"));
            UpdateTimeMillisConfig = Config.Bind("Client config", "UpdateMillis", 200, new ConfigDescription("Update direction every x milliseconds"));
            MaxAngleConfig = Config.Bind("Client config", "MaxAngle", 90, new ConfigDescription("Max angle to look for a path"));
            NumAnglesConfig = Config.Bind("Client config", "NumAngles", 10, new ConfigDescription("Number of angles to check a path between current forward direction and MaxAngle"));
            MaxDistanceConfig = Config.Bind("Client config", "MaxDistance", 8, new ConfigDescription("Max distance ahead of player to check for a path per angle"));
            PathPointsConfig = Config.Bind("Client config", "PathPoints", 10, new ConfigDescription("Number of points to check between player position and MaxDistance per angle"));
            PathToleranceConfig = Config.Bind("Client config", "PathTolerance", 0.3f, new ConfigDescription("Tolerance a point is still considered a path (0-1)"));
            AngleWeightFactorConfig = Config.Bind("Client config", "AngleWeightFactor", 0.3f, new ConfigDescription("weight higher angles less (0-1)"));
            MaxInclineConfig = Config.Bind("Client config", "MaxInclineRatio", 1f, new ConfigDescription("maximum ratio forward/height"));
            DistanceWeightFactorConfig = Config.Bind("Client config", "DistanceWeightFactor", 0.5f, new ConfigDescription("weight path farer away less (0-1)"));
            PavedOnlyConfig = Config.Bind("Client config", "PavedOnly", false, new ConfigDescription("Only consider paved roads as paths"));
            EnabledConfig = Config.Bind("Client config", "enabled", true, new ConfigDescription("enable or disable the mod"));
            VisualDebugConfig = Config.Bind("Client config", "VisualDebug", false, new ConfigDescription("enable or disable visual debugging"));
            HeightmapSearchRadiusConfig = Config.Bind("Client config", "HeightmapSearchRadius", 0.5f, new ConfigDescription("radius to look for heightmaps (internal)"));
            RaycastHeightConfig = Config.Bind("Client config", "RaycastHeight", 0.5f, new ConfigDescription("height of the raycast for horizontal collission detection"));
            CollissionHeightIncreaseConfig = Config.Bind("Client config", "CollissionHeightIncrease", 1.25f, new ConfigDescription("height of the vertical collission detectcion line = hitpoint height + CollissionHeightIncrease "));
            CollissionRayLengthDownConfig = Config.Bind("Client config", "CollissonRayLengthDown", 4f, new ConfigDescription("length of the vertical raycast for collission detection going down"));
            NearCollissionDetectionAngleConfig = Config.Bind("Client config", "NearCollissionDetectionAngle", 30f, new ConfigDescription("angle for near collission detection"));
            NearCollissionCorrectionAngleConfig = Config.Bind("Client config", "NearCollissionCorrectionAngle", 30f, new ConfigDescription("if near collissin is detected, correct found path by this angle"));
            NearCollissionDetectionLengthScaleConfig = Config.Bind("Client config", "NearCollissionDetectionLengthScale", 1f, new ConfigDescription("scale factor of the length of the near collission detection ray"));
            RidingDistanceFactorConfig = Config.Bind("Client config", "RidingDistanceFactor", 2f, new ConfigDescription("increase MaxDistance by this multiplier when riding"));
            NearCollissionDetectionEnabledConfig = Config.Bind("Client config", "NearCollissionDetectionEnabled", true, new ConfigDescription("Near collission detection enabled"));
            // Entries in "Server config" are marked admin-only for configuration managers.
            MountSpeedModifierFactorConfig = Config.Bind("Server config", "MountSpeedBaseModifier", 1f, new ConfigDescription("Mount run speed base modifier factor", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MountStaminaModifierFactorConfig = Config.Bind("Server config", "MountStaminaUsageBaseModifier", 1f, new ConfigDescription("Stamina usage modifier factor for mounts", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            FellowRiderDistanceConfig = Config.Bind("Server config", "FellowRiderDistance", 70, new ConfigDescription("Radius to search fellow riders", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MountSpeedGroupModifierFactorConfig = Config.Bind("Server config", "MountSpeedGroupModifier", 0.1f, new ConfigDescription("Modify mount speed per fellow rider", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MaxMountSpeedGroupModifierFactorConfig = Config.Bind("Server config", "MaxMountSpeedGroupModifier", 1f, new ConfigDescription("Maximum mount speed group bonus", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MountStaminaGroupModifierFactorConfig = Config.Bind("Server config", "MountStaminaUsageGroupModifier", 0.1f, new ConfigDescription("Modify stamina usage per fellow rider", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MaxMountStaminaGroupModifierFactorConfig = Config.Bind("Server config", "MaxMountStaminaUsageGroupModifier", 0.9f, new ConfigDescription("Maximum stamina usage group reduction", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Reruns the direction search to fill rayCasts, then draws each angle's steps as a chain
        /// of segments for this frame.
        /// </summary>
        private static void VisualDebug()
        {
            CalculateMoveDir();
            foreach (var row in rayCasts)
            {
                Vector3 lookDir;
                Vector3 dir = GetStartPoint(out lookDir);

                // Any doodad controller's component replaces the start point, matching
                // GetStartPoint when riding.
                if(Player.m_localPlayer.m_doodadController != null)
                {
                    dir = Player.m_localPlayer.m_doodadController.GetControlledComponent().transform.position;
                }

                // The chain starts at probe height above the start point.
                dir.y += RaycastHeightConfig.Value;

                foreach (var o in row.Value)
                {
                    Vector3 targetPoint = o.Value.target;

                    // Obstacle steps are drawn at their unraised targets; all others are lifted to
                    // probe height.
                    if (!o.Value.collission)
                    {
                        targetPoint.y += RaycastHeightConfig.Value;
                    }

                    GameObject LineObj = new GameObject("Line");
                    LineRenderer lr = LineObj.AddComponent<LineRenderer>();

                    lr.material = new Material(Shader.Find("Legacy Shaders/Particles/Alpha Blended Premultiply"));
                    lr.startColor = Color.green;
                    lr.endColor = Color.green;
                    lr.startWidth = 0.02f;
                    lr.endWidth = 0.02f;
                    lr.positionCount = 2;
                    lr.useWorldSpace = true;

                    // Later checks override earlier ones: green by default, red for paint, magenta
                    // for slope, blue for an obstacle, then yellow for side probes, or orange-red
                    // and thicker if a side probe hit an obstacle.
                    if (o.Value.colorError)
                    {
                        lr.startColor = Color.red;
                        lr.endColor = Color.red;
                    }

                    if (o.Value.slopeError)
                    {
                        lr.startColor = Color.magenta;
                        lr.endColor = Color.magenta;
                    }

                    if (o.Value.collission)
                    {
                        lr.startColor = Color.blue;
                        lr.endColor = Color.blue;
                    }

                    if (o.Value.succeeded)
                    {
                        lr.startWidth = 0.05f;
                        lr.endWidth = 0.05f;
                    }

                    if (o.Value.isCheck)
                    {
                        lr.startColor = Color.yellow;
                        lr.endColor = Color.yellow;
                        if (o.Value.collission)
                        {
                            lr.startWidth = 0.04f;
                            lr.endWidth = 0.04f;
                            lr.startColor = new Color(1, 0.271f, 0);
                            lr.endColor = new Color(1, 0.271f, 0);
                        }
                    }

                    // Each segment starts where the previous one ended.
                    lr.SetPosition(0, dir);
                    lr.SetPosition(1, targetPoint);
                    dir = targetPoint;
                    lineRendererList.Add(lr);
                }
            }
        }

        /// <summary>
        /// Counts characters within FellowRiderDistance whose child Sadle has a user, minus one;
        /// three occupied saddles give 2.
        /// </summary>
        private int GetFellowRiderCount()
        {
            int fellowRiders = 0;
            // Both "character" and "character_net" layers are searched, so creatures controlled
            // elsewhere count too.
            int mask = LayerMask.GetMask(new string[] { "character", "character_net" });
            foreach(Collider collider in Physics.OverlapSphere(Player.m_localPlayer.transform.position, FellowRiderDistanceConfig.Value, mask))
            {
                Sadle sad = collider.GetComponentInChildren<Sadle>();
                if(sad == null)
                {
                    continue;
                }
                // A nonzero user id means someone sits in the saddle.
                if(sad.GetUser() != 0)
                {
                    fellowRiders++;
                }
            }
            return fellowRiders - 1;
        }

        /// <summary>
        /// Each enabled frame clears last frame's debug lines, redraws them if VisualDebug is on,
        /// and every UpdateMillis re-steers while auto-running or riding, but not while debug
        /// flying.
        /// </summary>
        private void Update()
        {

            if (EnabledConfig.Value)
            {
                // Materials are destroyed along with their objects because each line created its
                // own new Material.
                foreach (LineRenderer line in lineRendererList)
                {
                    GameObject.Destroy(line.material);
                    GameObject.Destroy(line.gameObject);
                }
                foreach (GameObject textObj in textList)
                {
                    GameObject.Destroy(textObj);
                }

                lineRendererList.Clear();
                textList.Clear();

                // Debug drawing runs every frame, independently of the steering timer.
                if (Player.m_localPlayer != null && VisualDebugConfig.Value)
                {
                    VisualDebug();
                }

                if (Player.m_localPlayer != null && !Player.m_localPlayer.IsDebugFlying() && (Player.m_localPlayer.m_autoRun || IsRiding()))
                {
                    
                    // The countdown runs only while steering is active.
                    m_updateTimer -= Time.deltaTime;



                    if (m_updateTimer < 0)
                    {

                        // The direction is computed before the fellow-rider count and m_mount are
                        // refreshed; the mount patches read those static fields between passes.
                        Vector3 bestDirection = CalculateMoveDir();
                        m_mount = null;
                        m_fellowRiderCount = GetFellowRiderCount();
                        IDoodadController ido = Player.m_localPlayer.m_doodadController;
                        if(ido != null)
                        {
                            if(ido is Sadle)
                            {
                                Sadle sad = (Sadle)ido;
                                m_mount = sad.m_character;
                                // On a saddle, the chosen direction goes to its control direction;
                                // other doodad controllers get nothing.
                                sad.m_controlDir = bestDirection;
                                
                            }
                            
                        }
                        else
                        {
                            // On foot the direction replaces the player's move direction.
                            Player.m_localPlayer.m_moveDir = bestDirection;
                        }
                        


                        // 200 ms reloads the timer as 0.2 s.
                        m_updateTimer = UpdateTimeMillisConfig.Value / 1000f;
                    }
                }
                
            }
        }

        /// <summary>
        /// Subscribed in Awake; its only action is to unsubscribe itself.
        /// </summary>
        private void ModifyAndCloneVanillaCreatures()
        {
            // Remove the event handler
            CreatureManager.OnVanillaCreaturesAvailable -= ModifyAndCloneVanillaCreatures;
        }


        /// <summary>
        /// Prefix on Player.Update that polls the sprint toggle before the player's own update
        /// runs.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        class Player_UpdateInput
        {
            static void Prefix(Player __instance)
            {
                // Only the local player reacts, to either the bound shortcut or the Jotunn button.
                if (__instance == Player.m_localPlayer && (AutoSprintShortcut.Value.IsDown() || ZInput.GetButtonDown(AutoSprintButtonConfig.Name)))
                {
                    // The toggle works only when the global option is on or the player is
                    // auto-running.
                    if (GlobalSprintToggleConfig.Value || __instance.m_autoRun)
                    {
                        // Turning sprint off clears the exhaustion latch, so the next toggle on
                        // can force running at once if stamina is above the threshold.
                        if(IsSprint)
                        {
                            IsExhausted = false;
                        }
                        IsSprint = !IsSprint;
                    }
                }
            }
        }
    }
}
