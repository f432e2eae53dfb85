/*
 * Replaces the game's HUD loading image and loading logo with two PNG sprites, but only while
 * joining a server whose join arguments contain BravilorName, or both BravilorIp and BravilorPort.
 * Awake loads both PNGs from the plugin's own folder and installs Harmony patches. The
 * FejdStartup.SetServerToJoin postfix classifies the destination, and the JoinServer prefix arms
 * the swap from that result. The Hud.UpdateBlackScreen prefix/postfix pair then applies the swap
 * on the call that sets up the load screen. Static flags carry this state between the patches, and
 * a new server choice, a local world start, player spawn or plugin teardown each put the original
 * logo sprite back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RenvaVik
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class RenvaVikPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "bravilor.online.loadingscreen";
        public const string PluginName = "RenvaVik";
        public const string PluginVersion = "0.7.3";

        private const string BravilorIp = "203.0.113.10";
        private const string BravilorPort = "5914";
        private const string BravilorName = "Bravilor Online";

        private const string LoadingImageFile = "BravilorLoading.png";
        private const string LoadingLogoFile = "BravilorLogo.png";

        private static ManualLogSource _log;
        /// <summary>
        /// _destinationKnown is set only once SetServerToJoinPostfix has finished scanning.
        /// _destinationIsBravilor holds that scan's verdict. _bravilorLoadActive is the two ANDed
        /// together at JoinServer time, and it is the only flag the HUD postfix reads.
        /// </summary>
        private static bool _destinationKnown;
        private static bool _destinationIsBravilor;
        private static bool _bravilorLoadActive;

        /// <summary>
        /// Each sprite stays null when its PNG is missing or fails to decode, and a null sprite
        /// makes the HUD postfix skip that one swap.
        /// </summary>
        private static Texture2D _loadingTexture;
        private static Sprite _loadingSprite;
        private static Texture2D _logoTexture;
        private static Sprite _logoSprite;

        /// <summary>
        /// These fields record which Image had its sprite replaced and the sprite it held before,
        /// so RestoreLoadingLogo can put it back. _logoApplied stops a second search once one swap
        /// has succeeded.
        /// </summary>
        private static Image _swappedLogoImage;
        private static Sprite _originalLogoSprite;
        private static bool _logoApplied;

        private Harmony _harmony;

        private void Awake()
        {
            // _log is assigned first because the static patch methods and LoadImageCompat log
            // through it.
            _log = Logger;
            // The sprites are created before any patch is installed, so they already exist by the
            // time a patched method can run.
            LoadBravilorAssets();

            _harmony = new Harmony(PluginGuid);

            // A method that cannot be found is logged and skipped inside the helpers, and the
            // remaining patches are still installed. Priority.First runs these prefixes before
            // other prefixes on the same method, and Priority.Last runs the postfixes after the
            // others.
            PatchFejdMethod("SetServerToJoin", null, "SetServerToJoinPostfix", Priority.Last);
            PatchFejdMethod("JoinServer", "JoinServerPrefix", null, Priority.First);
            PatchFejdMethod("OnWorldStart", "OnWorldStartPrefix", null, Priority.First);

            PatchPlayerMethod("OnSpawned", null, "PlayerOnSpawnedPostfix", Priority.Last);
            PatchHudUpdateBlackScreen();

            Logger.LogInfo(PluginName + " v" + PluginVersion + " loaded.");
            Logger.LogInfo("Bravilor background + loading-logo test enabled.");
        }

        private void OnDestroy()
        {
            // RestoreLoadingLogo runs before unpatching, so a HUD image still holding the custom
            // logo sprite gets its original sprite back.
            RestoreLoadingLogo();
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
            }
        }

        private void LoadBravilorAssets()
        {
            // The PNGs are looked up next to the plugin DLL, not in the game folder.
            string dllPath = Assembly.GetExecutingAssembly().Location;
            string modFolder = Path.GetDirectoryName(dllPath);

            // If no folder is found, both sprites stay null, so both swaps are skipped and the
            // load screen stays unchanged.
            if (string.IsNullOrEmpty(modFolder))
            {
                Logger.LogError("Could not determine the RenvaVik mod folder.");
                return;
            }

            Logger.LogInfo("Bravilor asset folder: " + modFolder);

            _loadingSprite = LoadPngAsSprite(
                Path.Combine(modFolder, LoadingImageFile),
                "BravilorLoadingTexture",
                "BravilorLoadingSprite",
                out _loadingTexture
            );

            _logoSprite = LoadPngAsSprite(
                Path.Combine(modFolder, LoadingLogoFile),
                "BravilorLogoTexture",
                "BravilorLogoSprite",
                out _logoTexture
            );
        }

        /// <summary>
        /// Returns null if the file is missing, if decoding fails or if anything throws. On a
        /// decode failure, texture is still set to the undecoded texture, but callers check only
        /// the returned sprite.
        /// </summary>
        private Sprite LoadPngAsSprite(
            string path,
            string textureName,
            string spriteName,
            out Texture2D texture)
        {
            texture = null;

            try
            {
                if (!File.Exists(path))
                {
                    Logger.LogError("Bravilor PNG was not found: " + path);
                    return null;
                }

                byte[] bytes = File.ReadAllBytes(path);

                // The 2x2 size is replaced by the PNG's own dimensions when it is decoded. Having
                // no mipmaps and using Clamp wrap mode keeps the edges of the sprite from sampling
                // the opposite border.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                texture.name = textureName;
                texture.wrapMode = TextureWrapMode.Clamp;

                bool loaded = LoadImageCompat(texture, bytes);

                if (!loaded)
                {
                    Logger.LogError("Could not decode Bravilor PNG: " + Path.GetFileName(path));
                    return null;
                }

                // The rect covers the whole decoded image, the pivot is the centre, and the scale
                // is 100 pixels per unit. For example, a 1920x1080 PNG gives a sprite of 19.2 by
                // 10.8 units.
                Sprite sprite = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f),
                    100f
                );

                sprite.name = spriteName;
                Logger.LogInfo("Loaded Bravilor asset: " + Path.GetFileName(path));
                return sprite;
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not load Bravilor PNG " + Path.GetFileName(path) + ": " + ex);
                return null;
            }
        }

        /// <summary>
        /// Looks up ImageConversion.LoadImage by reflection and calls the first public static
        /// overload in the returned list that matches either (Texture2D, byte[]) or (Texture2D,
        /// byte[], bool). In the three-parameter form the bool is passed as false, so the texture
        /// stays readable. No overload is bound at compile time.
        /// </summary>
        private static bool LoadImageCompat(Texture2D texture, byte[] bytes)
        {
            try
            {
                Type type = typeof(ImageConversion);
                MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.Static);

                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (!string.Equals(method.Name, "LoadImage", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = method.GetParameters();

                    if (parameters.Length == 2 &&
                        parameters[0].ParameterType == typeof(Texture2D) &&
                        parameters[1].ParameterType == typeof(byte[]))
                    {
                        object result = method.Invoke(null, new object[] { texture, bytes });
                        // A null or non-bool result counts as a decode failure.
                        return result is bool && (bool)result;
                    }

                    if (parameters.Length == 3 &&
                        parameters[0].ParameterType == typeof(Texture2D) &&
                        parameters[1].ParameterType == typeof(byte[]) &&
                        parameters[2].ParameterType == typeof(bool))
                    {
                        object result = method.Invoke(null, new object[] { texture, bytes, false });
                        return result is bool && (bool)result;
                    }
                }

                _log.LogError("Could not find a compatible Unity ImageConversion.LoadImage(byte[]) overload.");
                return false;
            }
            catch (TargetInvocationException ex)
            {
                // Invoke wraps any exception thrown by LoadImage itself, so the inner exception is
                // logged when there is one.
                Exception inner = ex.InnerException != null ? ex.InnerException : ex;
                _log.LogError("Bravilor PNG decode failed: " + inner);
                return false;
            }
            catch (Exception ex)
            {
                _log.LogError("Bravilor PNG decode failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// This pair uses separate priorities. The prefix runs first, so it reads
        /// m_haveSetupLoadScreen before other prefixes could change it. The postfix runs last, so
        /// its sprite changes come after other postfixes.
        /// </summary>
        private void PatchHudUpdateBlackScreen()
        {
            MethodInfo original = AccessTools.Method(typeof(Hud), "UpdateBlackScreen");
            if (original == null)
            {
                Logger.LogError("Could not find Hud.UpdateBlackScreen().");
                return;
            }

            HarmonyMethod prefix = new HarmonyMethod(
                typeof(RenvaVikPlugin),
                "HudUpdateBlackScreenPrefix"
            );
            prefix.priority = Priority.First;

            HarmonyMethod postfix = new HarmonyMethod(
                typeof(RenvaVikPlugin),
                "HudUpdateBlackScreenPostfix"
            );
            postfix.priority = Priority.Last;

            _harmony.Patch(original, prefix, postfix, null, null, null);
        }

        /// <summary>
        /// A null or empty prefixName or postfixName yields no patch of that kind, because
        /// CreateHarmonyMethod returns null for it.
        /// </summary>
        private void PatchFejdMethod(
            string methodName,
            string prefixName,
            string postfixName,
            int priority)
        {
            MethodInfo original = AccessTools.Method(typeof(FejdStartup), methodName);
            if (original == null)
            {
                Logger.LogError("Could not find FejdStartup." + methodName + "().");
                return;
            }

            HarmonyMethod prefix = CreateHarmonyMethod(prefixName, priority);
            HarmonyMethod postfix = CreateHarmonyMethod(postfixName, priority);

            _harmony.Patch(original, prefix, postfix, null, null, null);
        }

        /// <summary>
        /// Works the same way as PatchFejdMethod but targets Player instead of FejdStartup.
        /// </summary>
        private void PatchPlayerMethod(
            string methodName,
            string prefixName,
            string postfixName,
            int priority)
        {
            MethodInfo original = AccessTools.Method(typeof(Player), methodName);
            if (original == null)
            {
                Logger.LogError("Could not find Player." + methodName + "().");
                return;
            }

            HarmonyMethod prefix = CreateHarmonyMethod(prefixName, priority);
            HarmonyMethod postfix = CreateHarmonyMethod(postfixName, priority);

            _harmony.Patch(original, prefix, postfix, null, null, null);
        }

        /// <summary>
        /// Returns null for an empty name so that Harmony.Patch leaves that slot unpatched. The
        /// same priority is applied to whichever of the two methods exist.
        /// </summary>
        private static HarmonyMethod CreateHarmonyMethod(string methodName, int priority)
        {
            if (string.IsNullOrEmpty(methodName))
            {
                return null;
            }

            HarmonyMethod method = new HarmonyMethod(
                typeof(RenvaVikPlugin),
                methodName
            );
            method.priority = priority;
            return method;
        }

        /// <summary>
        /// __args is Harmony's array of the original call's arguments, which lets the check work
        /// without knowing their types. Every scalar found in them is joined with " | " into one
        /// string and searched case-insensitively as a substring. The IP and port may therefore
        /// match in different values: an argument yielding BravilorIp plus another yielding
        /// BravilorPort counts as a match even without the name.
        /// </summary>
        public static void SetServerToJoinPostfix(object[] __args)
        {
            // State is cleared before the scan, so a scan that throws leaves the next join
            // unchanged.
            RestoreLoadingLogo();
            _destinationKnown = false;
            _destinationIsBravilor = false;
            _bravilorLoadActive = false;

            try
            {
                List<string> scalarValues = new List<string>();
                // Reference identity means objects that override Equals are never mistaken for
                // ones already visited, and it also ends cycles in the object graph.
                HashSet<object> visited = new HashSet<object>(ReferenceEqualityComparer.Instance);

                if (__args != null)
                {
                    for (int i = 0; i < __args.Length; i++)
                    {
                        CollectScalarValues(__args[i], scalarValues, 0, visited);
                    }
                }

                string joinedText = string.Join(" | ", scalarValues.ToArray());

                bool hasIp = joinedText.IndexOf(BravilorIp, StringComparison.OrdinalIgnoreCase) >= 0;
                bool hasPort = joinedText.IndexOf(BravilorPort, StringComparison.OrdinalIgnoreCase) >= 0;
                bool hasName = joinedText.IndexOf(BravilorName, StringComparison.OrdinalIgnoreCase) >= 0;

                // _destinationKnown becomes true for a non-matching server as well. In that case
                // the verdict stays false, so JoinServerPrefix still leaves the join unchanged.
                _destinationKnown = true;
                _destinationIsBravilor = hasName || (hasIp && hasPort);

                if (_destinationIsBravilor)
                {
                    _log.LogInfo("Bravilor destination detected.");
                }
                else
                {
                    _log.LogInfo("Non-Bravilor destination detected.");
                }
            }
            catch (Exception ex)
            {
                _destinationKnown = false;
                _destinationIsBravilor = false;
                _bravilorLoadActive = false;
                _log.LogWarning("Server detection failed; defaulting to vanilla: " + ex.Message);
            }
        }

        /// <summary>
        /// The swap is armed only if a SetServerToJoin scan since the last reset found a match.
        /// Otherwise the flag is set false and this join keeps the default screen.
        /// </summary>
        public static void JoinServerPrefix()
        {
            RestoreLoadingLogo();
            _bravilorLoadActive = _destinationKnown && _destinationIsBravilor;

            if (_bravilorLoadActive)
            {
                _log.LogInfo("Bravilor join armed.");
            }
            else
            {
                _log.LogInfo("Non-Bravilor join; loading screen stays vanilla.");
            }
        }

        /// <summary>
        /// Clears all destination state, so a later JoinServer with no new SetServerToJoin in
        /// between cannot arm the swap.
        /// </summary>
        public static void OnWorldStartPrefix()
        {
            RestoreLoadingLogo();
            _destinationKnown = false;
            _destinationIsBravilor = false;
            _bravilorLoadActive = false;
            _log.LogInfo("Solo/local world selected; loading screen stays vanilla.");
        }

        /// <summary>
        /// Spawning ends the loading phase, so the logo is restored and the flag cleared whether or
        /// not a swap took place.
        /// </summary>
        public static void PlayerOnSpawnedPostfix()
        {
            if (_bravilorLoadActive)
            {
                _log.LogInfo("Bravilor player spawned; clearing loading-screen state.");
            }

            RestoreLoadingLogo();
            _bravilorLoadActive = false;
        }

        /// <summary>
        /// ___m_haveSetupLoadScreen is the Hud's private field, injected by Harmony's
        /// triple-underscore naming. __state passes on to the postfix whether that field was still
        /// false before the original method ran.
        /// </summary>
        public static void HudUpdateBlackScreenPrefix(
            bool ___m_haveSetupLoadScreen,
            ref bool __state)
        {
            __state = !___m_haveSetupLoadScreen;
        }

        /// <summary>
        /// Acts only on the call in which the original method switched m_haveSetupLoadScreen from
        /// false to true: __state must be true (the field was false before) and the field must be
        /// true now. Every other call returns early, so the sprites are set once per load-screen
        /// setup rather than on each call.
        /// </summary>
        public static void HudUpdateBlackScreenPostfix(
            Hud __instance,
            bool ___m_haveSetupLoadScreen,
            bool __state)
        {
            if (!_bravilorLoadActive)
            {
                return;
            }

            if (__instance == null)
            {
                return;
            }

            if (!__state || !___m_haveSetupLoadScreen)
            {
                return;
            }

            try
            {
                if (_loadingSprite != null)
                {
                    Image loadingImage = __instance.m_loadingImage;
                    if (loadingImage == null)
                    {
                        _log.LogWarning("Hud.m_loadingImage was null.");
                    }
                    else
                    {
                        // Simple type with preserveAspect fits the sprite inside the image without
                        // stretching it, and a white color shows it untinted.
                        loadingImage.sprite = _loadingSprite;
                        loadingImage.type = Image.Type.Simple;
                        loadingImage.preserveAspect = true;
                        loadingImage.color = Color.white;
                        loadingImage.gameObject.SetActive(true);
                        _log.LogInfo("Bravilor custom HUD loading image applied.");
                    }
                }

                // The logo swap runs even when the loading sprite is missing, and it handles its
                // own exceptions.
                TryApplyBravilorLogo(__instance);
            }
            catch (Exception ex)
            {
                _log.LogError("Failed to apply Bravilor loading UI: " + ex);
            }
        }

        /// <summary>
        /// Searches every child Image, inactive ones included, except m_loadingImage. It keeps the
        /// one whose object and sprite names score highest in ScoreLogoCandidate. Only a strictly
        /// higher score replaces the current best, so on a tie the earlier image wins.
        /// </summary>
        private static void TryApplyBravilorLogo(Hud hud)
        {
            if (_logoApplied || _logoSprite == null || hud == null)
            {
                return;
            }

            try
            {
                Image[] images = hud.GetComponentsInChildren<Image>(true);
                Image bestImage = null;
                int bestScore = 0;

                for (int i = 0; i < images.Length; i++)
                {
                    Image image = images[i];
                    if (image == null)
                    {
                        continue;
                    }

                    if (image == hud.m_loadingImage)
                    {
                        continue;
                    }

                    string objectName = image.gameObject != null ? image.gameObject.name : string.Empty;
                    string spriteName = image.sprite != null ? image.sprite.name : string.Empty;
                    int score = ScoreLogoCandidate(objectName, spriteName);

                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestImage = image;
                    }
                }

                // 10 is below the smallest non-zero score of 20, so any image with either keyword
                // in either name qualifies, and a zero score never does.
                if (bestImage == null || bestScore < 10)
                {
                    _log.LogWarning("Could not confidently identify the Valheim loading logo; leaving it unchanged.");
                    LogLikelyImageNames(images);
                    return;
                }

                _swappedLogoImage = bestImage;
                // The original sprite is saved before it is overwritten, because
                // RestoreLoadingLogo relies on this pair.
                _originalLogoSprite = bestImage.sprite;

                bestImage.sprite = _logoSprite;
                bestImage.type = Image.Type.Simple;
                bestImage.preserveAspect = true;
                bestImage.color = Color.white;
                bestImage.gameObject.SetActive(true);

                // Only the horizontal anchors, pivot and position are centred; the vertical
                // placement keeps its original layout values.
                RectTransform rt = bestImage.rectTransform;
                if (rt != null)
                {
                    rt.anchorMin = new Vector2(0.5f, rt.anchorMin.y);
                    rt.anchorMax = new Vector2(0.5f, rt.anchorMax.y);
                    rt.pivot = new Vector2(0.5f, rt.pivot.y);
                    rt.anchoredPosition = new Vector2(0f, rt.anchoredPosition.y);
                }

                // Set only after the whole swap has been applied, so an exception above leaves the
                // search able to run again on the next setup.
                _logoApplied = true;
                _log.LogInfo("Bravilor loading logo applied to UI object '" + bestImage.gameObject.name + "'.");
            }
            catch (Exception ex)
            {
                _log.LogWarning("Bravilor logo swap failed safely; Valheim logo left unchanged: " + ex.Message);
            }
        }

        /// <summary>
        /// Scores case-insensitive substring hits: 40 for the first keyword checked and 20 for
        /// "logo", counted separately for the object name and the sprite name. For example, an
        /// object named "LogoImage" whose sprite name contains both keywords scores 20 + 40 + 20 =
        /// 80. Names containing neither keyword score 0, and the maximum possible score is 120.
        /// </summary>
        private static int ScoreLogoCandidate(string objectName, string spriteName)
        {
            int score = 0;

            if (!string.IsNullOrEmpty(objectName))
            {
                if (objectName.IndexOf("valheim", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 40;
                }

                if (objectName.IndexOf("logo", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 20;
                }
            }

            if (!string.IsNullOrEmpty(spriteName))
            {
                if (spriteName.IndexOf("valheim", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 40;
                }

                if (spriteName.IndexOf("logo", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 20;
                }
            }

            return score;
        }

        /// <summary>
        /// Logs at most 20 matching images, skipping nulls and the loading image, using the same
        /// two keywords as the scorer.
        /// </summary>
        private static void LogLikelyImageNames(Image[] images)
        {
            if (images == null)
            {
                return;
            }

            int logged = 0;
            for (int i = 0; i < images.Length && logged < 20; i++)
            {
                Image image = images[i];
                if (image == null || image == Hud.instance.m_loadingImage)
                {
                    continue;
                }

                // Placeholders are used when a name is missing, so the keyword checks below never
                // see a null string.
                string objectName = image.gameObject != null ? image.gameObject.name : "<null>";
                string spriteName = image.sprite != null ? image.sprite.name : "<none>";

                if (objectName.IndexOf("logo", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    objectName.IndexOf("valheim", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    spriteName.IndexOf("logo", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    spriteName.IndexOf("valheim", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _log.LogInfo("Logo candidate: object='" + objectName + "', sprite='" + spriteName + "'.");
                    logged++;
                }
            }
        }

        /// <summary>
        /// Puts the saved sprite back on the swapped image, then clears the tracking fields even if
        /// that assignment threw, so a later load screen can swap again.
        /// </summary>
        private static void RestoreLoadingLogo()
        {
            try
            {
                if (_swappedLogoImage != null)
                {
                    _swappedLogoImage.sprite = _originalLogoSprite;
                }
            }
            catch
            {
            }

            _swappedLogoImage = null;
            _originalLogoSprite = null;
            _logoApplied = false;
        }

        /// <summary>
        /// Depth-first walk that flattens a value into strings. Strings, primitives, enums and
        /// decimals are converted and added. Collections are walked through their items, and any
        /// other object through its instance fields and its readable, non-indexed properties.
        /// Depths 0 to 5 are processed, each collection contributes at most its first 32 items, and
        /// members that throw when read are skipped.
        /// </summary>
        private static void CollectScalarValues(
            object value,
            List<string> output,
            int depth,
            HashSet<object> visited)
        {
            if (value == null || depth > 5)
            {
                return;
            }

            Type type = value.GetType();

            if (type == typeof(string) ||
                type.IsPrimitive ||
                type.IsEnum ||
                type == typeof(decimal))
            {
                output.Add(Convert.ToString(value));
                return;
            }

            // Only reference types are recorded as visited, because a boxed struct is a new object
            // on each read and would never match by reference.
            if (!type.IsValueType)
            {
                if (visited.Contains(value))
                {
                    return;
                }

                visited.Add(value);
            }

            IEnumerable enumerable = value as IEnumerable;
            if (enumerable != null && !(value is string))
            {
                int count = 0;
                foreach (object item in enumerable)
                {
                    CollectScalarValues(item, output, depth + 1, visited);
                    count++;
                    if (count >= 32)
                    {
                        break;
                    }
                }

                return;
            }

            const BindingFlags flags =
                BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.NonPublic;

            // Fields and properties are both walked, so an auto-property's value can be added
            // twice, once from its backing field and once from its getter. Duplicates do not
            // change the substring match.
            FieldInfo[] fields = type.GetFields(flags);
            for (int i = 0; i < fields.Length; i++)
            {
                try
                {
                    CollectScalarValues(fields[i].GetValue(value), output, depth + 1, visited);
                }
                catch
                {
                }
            }

            PropertyInfo[] properties = type.GetProperties(flags);
            for (int i = 0; i < properties.Length; i++)
            {
                PropertyInfo property = properties[i];
                // Indexers are skipped because GetValue with null arguments cannot read them.
                if (!property.CanRead || property.GetIndexParameters().Length != 0)
                {
                    continue;
                }

                try
                {
                    CollectScalarValues(property.GetValue(value, null), output, depth + 1, visited);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Compares by reference and hashes with RuntimeHelpers.GetHashCode, which ignores any
        /// overridden GetHashCode, so the visited set matches only the very same object.
        /// </summary>
        private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();

            public new bool Equals(object x, object y)
            {
                return object.ReferenceEquals(x, y);
            }

            public int GetHashCode(object obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }
    }
}
