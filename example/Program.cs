/*
 * Stands in for the game host so the plugin can be watched on the console. Main builds a Hud
 * object with a loading image, a tip panel and an off-centre logo, then adds the plugin and a
 * FejdStartup. Each argument becomes one load through RunLoad: it is either a world start or a
 * server selection followed by a join, then two frames of an unspawned player, a spawn and one
 * more frame. PrintScreen reports the background and the logo after each phase. When every
 * argument has run, the plugin is destroyed and the first argument's load runs again without it,
 * so its output can be set beside the first run.
 */
using System;
using RenvaVik;
using UnityEngine;
using UnityEngine.UI;

namespace RenvaVik.Example
{
    /// <summary>
    /// Does the host's part: builds the HUD as the game's scene holds it, loads the plugin as
    /// BepInEx does, and runs one load for each argument as the game does it.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // With no arguments nothing can be loaded, so the usage line goes to standard error
            // and the exit code is 2.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: Example \"name,host,port\"|world ...");
                return 2;
            }

            GameObject hudObject = new GameObject("Hud");
            Hud hud = hudObject.AddComponent<Hud>();
            // The game's own background is 1920x1080 and named loading_game, so Describe prints
            // "loading_game 1920x1080" for any frame where nothing replaced it.
            hud.m_loadingSprite = CreateSprite("loading_game", 1920, 1080);
            hud.m_loadingImage = CreateImage(hudObject, "LoadingImage", hud.m_loadingSprite);
            // The tip panel is never read again; it only sits as one more Image under the Hud
            // object next to the loading image and the logo.
            CreateImage(hudObject, "TipPanel", CreateSprite("panel", 400, 80));

            // At 512x256 the logo prints as "logo_game 512x256", which tells the game's logo apart
            // from any sprite put in its place.
            Image logo = CreateImage(hudObject, "GameLogo", CreateSprite("logo_game", 512, 256));
            // The game's logo sits off centre, so the plugin's horizontal centring shows.
            logo.rectTransform.anchorMin = new Vector2(0.1f, 0.8f);
            logo.rectTransform.anchorMax = new Vector2(0.1f, 0.8f);
            logo.rectTransform.pivot = new Vector2(0f, 1f);
            logo.rectTransform.anchoredPosition = new Vector2(40f, -30f);

            // AddComponent sends Awake at once, so the HUD and its images are already in place by
            // the time the plugin's Awake runs, if it declares one.
            GameObject pluginObject = new GameObject("BepInEx_Manager");
            RenvaVikPlugin plugin = pluginObject.AddComponent<RenvaVikPlugin>();
            FejdStartup startup = new GameObject("FejdStartup").AddComponent<FejdStartup>();

            // Arguments run in order, and the first malformed one ends the program with exit code
            // 2, so no argument after it runs.
            for (int i = 0; i < args.Length; i++)
            {
                if (!RunLoad(args[i], startup, hud, logo))
                {
                    return 2;
                }
            }

            // Destroy sends the plugin its OnDestroy before the repeated load. The result of that
            // load is not checked because args[0] already passed RunLoad in the loop above.
            UnityEngine.Object.Destroy(plugin);
            RunLoad(args[0], startup, hud, logo);
            return 0;
        }

        private static bool RunLoad(string argument, FejdStartup startup, Hud hud, Image logo)
        {
            // Only the exact, case-sensitive word "world" counts as a world start, and every other
            // argument is read as a server.
            if (argument == "world")
            {
                startup.OnWorldStart();
            }
            else
            {
                // For example, "A,localhost,2456" splits into three parts with port 2456. A name
                // that contains a comma gives more than three parts and is rejected, and so is a
                // port that int.TryParse cannot read.
                string[] parts = argument.Split(',');
                int port;
                if (parts.Length != 3 || !int.TryParse(parts[2], out port))
                {
                    Console.Error.WriteLine("Expected \"name,host,port\" or world, not: " + argument);
                    return false;
                }

                // The server is selected first and joined second, which is the order the game's
                // menu uses.
                startup.SetServerToJoin(new ServerJoinData(parts[0], parts[1], port));
                startup.JoinServer();
            }

            // Each load brings a new player, who is not spawned until the load ends.
            Player player = new GameObject("Player").AddComponent<Player>();
            // On the first frame the Hud sets up its load screen. The second frame finds that
            // setup already done and changes nothing in the Hud itself, so it shows whether
            // anything changes after the setup frame.
            hud.UpdateBlackScreen(player, 0.02f);
            hud.UpdateBlackScreen(player, 0.02f);
            PrintScreen(argument, "loading", hud, logo);

            // After the spawn, the Hud's next frame clears its setup flag and hides the loading
            // image, so a later load sets the screen up again.
            player.OnSpawned();
            hud.UpdateBlackScreen(player, 0.02f);
            PrintScreen(argument, "spawned", hud, logo);
            return true;
        }

        private static void PrintScreen(string argument, string phase, Hud hud, Image logo)
        {
            // The game hides its load screen once the player has spawned.
            string shown = hud.m_loadingImage.gameObject.activeSelf ? string.Empty : " (hidden)";
            Console.WriteLine(
                argument + " (" + phase + "): background " + Describe(hud.m_loadingImage.sprite) + shown +
                ", logo " + Describe(logo.sprite));
        }

        private static string Describe(Sprite sprite)
        {
            // An Image with no sprite prints as "none" instead of failing on sprite.rect.
            if (sprite == null)
            {
                return "none";
            }

            // rect holds floats, so a 512x256 sprite prints as "logo_game 512x256".
            return sprite.name + " " + sprite.rect.width + "x" + sprite.rect.height;
        }

        /// <summary>
        /// The rect covers the whole texture, so the sprite's rect size equals width and height.
        /// The pivot is centred and the sprite uses 100 pixels per unit.
        /// </summary>
        private static Sprite CreateSprite(string name, int width, int height)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            Sprite sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, width, height),
                new Vector2(0.5f, 0.5f),
                100f);
            sprite.name = name;
            return sprite;
        }

        private static Image CreateImage(GameObject parent, string name, Sprite sprite)
        {
            GameObject imageObject = new GameObject(name);
            // Each image is parented to the Hud object, so a search of the Hud's children finds
            // all of them.
            imageObject.transform.SetParent(parent.transform);
            Image image = imageObject.AddComponent<Image>();
            image.sprite = sprite;
            return image;
        }
    }
}
