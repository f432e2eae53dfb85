/*
 * Checks the plugin against a fake HUD, menu and player. The constructor sends console output to a
 * StringWriter so that the plugin's log lines, which the logger writes to the console, can be
 * matched. It then builds a HUD with a background, tip panel and off-centre logo, adds the plugin,
 * and starts a local world to clear leftover decisions. xUnit creates a new instance for each
 * test, and Dispose destroys that test's plugin and restores the console. The tests use Join,
 * RunLoadFrames and Spawn to copy the game's call order, then compare sprite names and sizes or
 * search the captured output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The patches and the plugin's state are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenvaVik.Tests
{
    /// <summary>
    /// Each test builds the HUD and loads the plugin as the example does, drives the game's
    /// methods, and checks what the HUD shows or what the plugin logs.
    /// </summary>
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// These are the names of the game's own sprites. A test that asserts them shows that the
        /// plugin left the image alone or put it back.
        /// </summary>
        private const string GameBackground = "loading_game";
        private const string GameLogo = "logo_game";

        /// <summary>
        /// The real console writer is saved before the constructor replaces it so that Dispose can
        /// put it back, otherwise later tests would write into this instance's buffer.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _output = new StringWriter();
        private readonly GameObject _hudObject = new GameObject("Hud");
        private readonly Hud _hud;
        private readonly Image _logo;
        private readonly FejdStartup _startup;
        /// <summary>
        /// This field is not readonly because some tests replace the plugin or set it to null after
        /// destroying it themselves. Dispose skips null, so an unloaded plugin is not destroyed a
        /// second time.
        /// </summary>
        private RenvaVikPlugin _plugin;

        public PluginTests()
        {
            // The redirect comes before the plugin is added, so anything it logs while being added
            // is captured too.
            Console.SetOut(_output);

            _hud = _hudObject.AddComponent<Hud>();
            _hud.m_loadingSprite = CreateSprite(GameBackground);
            _hud.m_loadingImage = CreateImage("LoadingImage", _hud.m_loadingSprite);
            CreateImage("TipPanel", CreateSprite("panel"));
            _logo = CreateImage("GameLogo", CreateSprite(GameLogo));
            // The logo sits at x 0.1 between y 0.8 and 0.9, pivot (0, 1) and offset (40, -30).
            SetLayout(_logo.rectTransform, 0.1f, 0.8f, 0.9f);

            _startup = new GameObject("FejdStartup").AddComponent<FejdStartup>();
            // The plugin is added last, so the HUD and all its images already exist when it wakes.
            _plugin = new GameObject("BepInEx_Manager").AddComponent<RenvaVikPlugin>();
            // A local world start clears any decision that an earlier test left behind.
            _startup.OnWorldStart();
        }

        public void Dispose()
        {
            if (_plugin != null)
            {
                UnityEngine.Object.Destroy(_plugin);
            }

            Console.SetOut(_console);
        }

        [Fact]
        public void BravilorJoinShowsBothPngsAtTheirSizes()
        {
            // The expected sizes are 64x36 and 32x16, not the 256x128 of every sprite made here,
            // so they prove both images came from the PNG files.
            Join("Bravilor Online", "127.0.0.1", 2456);
            RunLoadFrames();

            Assert.Contains("[Info:RenvaVik] RenvaVik v0.7.3 loaded.", _output.ToString());
            AssertSprite("BravilorLoadingSprite", 64, 36, _hud.m_loadingImage.sprite);
            AssertSprite("BravilorLogoSprite", 32, 16, _logo.sprite);
        }

        [Fact]
        public void MissingOrUndecodablePngLeavesTheGameImage()
        {
            // The PNGs are read from the plugin assembly's folder. Their bytes are saved first and
            // written back in finally, so a failing load cannot leave the files broken for later
            // tests.
            string folder = Path.GetDirectoryName(typeof(RenvaVikPlugin).Assembly.Location);
            string loadingPath = Path.Combine(folder, "BravilorLoading.png");
            string logoPath = Path.Combine(folder, "BravilorLogo.png");
            byte[] loadingBytes = File.ReadAllBytes(loadingPath);
            byte[] logoBytes = File.ReadAllBytes(logoPath);

            try
            {
                // One file is corrupted so it fails to decode, and the other is deleted so it
                // cannot be found. A fresh plugin instance is then created to meet the changed
                // files.
                File.WriteAllText(loadingPath, "not a png");
                File.Delete(logoPath);
                UnityEngine.Object.Destroy(_plugin);
                _plugin = new GameObject("BepInEx_Manager").AddComponent<RenvaVikPlugin>();

                Join("Bravilor Online", "127.0.0.1", 2456);
                RunLoadFrames();
            }
            finally
            {
                File.WriteAllBytes(loadingPath, loadingBytes);
                File.WriteAllBytes(logoPath, logoBytes);
            }

            string output = _output.ToString();
            // The decode error gives only the file name, while the not-found error gives the full
            // path.
            Assert.Contains("[Error:RenvaVik] Could not decode Bravilor PNG: BravilorLoading.png", output);
            Assert.Contains("[Error:RenvaVik] Bravilor PNG was not found: " + logoPath, output);
            Assert.Equal(GameBackground, _hud.m_loadingImage.sprite.name);
            Assert.Equal(GameLogo, _logo.sprite.name);
        }

        /// <summary>
        /// The first case shows that the name match ignores case. The second and third cases share
        /// an IP: port 5914 matches and port 2456 does not, so the IP alone does not arm detection.
        /// </summary>
        [Theory]
        [InlineData("bravilor ONLINE", "127.0.0.1", 2456, true)]
        [InlineData("Other server", "203.0.113.10", 5914, true)]
        [InlineData("Other server", "203.0.113.10", 2456, false)]
        public void DetectionArmsOnTheNameOrOnIpAndPortTogether(string name, string host, int port, bool bravilor)
        {
            Join(name, host, port);
            RunLoadFrames();

            Assert.Equal(bravilor ? "BravilorLoadingSprite" : GameBackground, _hud.m_loadingImage.sprite.name);
            Assert.Equal(bravilor ? "BravilorLogoSprite" : GameLogo, _logo.sprite.name);
        }

        [Fact]
        public void DetectionFindsValuesDeepInListsAndPropertiesOfASelfReferringObject()
        {
            // The name, host and port fields hold "Other server", null and 0, so no direct field
            // matches. The IP can only be found through the Endpoint in m_entries and the port
            // only in its private nested field. m_self is a cycle, so the test passes only if the
            // search finds both values and still ends.
            NestedServer server = new NestedServer();
            server.m_entries.Add(new Endpoint());

            _startup.SetServerToJoin(server);
            _startup.JoinServer();
            RunLoadFrames();

            Assert.Equal("BravilorLoadingSprite", _hud.m_loadingImage.sprite.name);
        }

        [Fact]
        public void JoinWithoutSelectionStaysVanilla()
        {
            // No server is selected before the join, and the world start in the constructor has
            // cleared any selection from an earlier test.
            _startup.JoinServer();
            RunLoadFrames();

            Assert.Equal(GameBackground, _hud.m_loadingImage.sprite.name);
            Assert.Equal(GameLogo, _logo.sprite.name);
        }

        [Fact]
        public void WorldStartAfterBravilorSelectionStaysVanilla()
        {
            // The server is selected and joined, and then a world start comes last, so it should
            // win over the join.
            _startup.SetServerToJoin(new ServerJoinData("Bravilor Online", "127.0.0.1", 2456));
            _startup.JoinServer();
            _startup.OnWorldStart();
            // Spawning ends the load, so the Hud sets up its screen again on the next
            // RunLoadFrames.
            Spawn(RunLoadFrames());

            Assert.Equal(GameBackground, _hud.m_loadingImage.sprite.name);

            // The selection is cleared too, so a join without a new selection is not armed.
            _startup.JoinServer();
            RunLoadFrames();

            Assert.Equal(GameBackground, _hud.m_loadingImage.sprite.name);
            Assert.Equal(GameLogo, _logo.sprite.name);
        }

        [Fact]
        public void BackgroundIsSetOnlyOnTheFrameThatSetsUpTheLoadScreen()
        {
            Join("Bravilor Online", "127.0.0.1", 2456);
            Player player = new GameObject("Player").AddComponent<Player>();
            // On this first frame the Hud puts back its own sprite during setup, and the plugin's
            // sprite must end up on top of it.
            _hud.UpdateBlackScreen(player, 0.02f);
            Assert.Equal("BravilorLoadingSprite", _hud.m_loadingImage.sprite.name);

            Sprite tip = CreateSprite("tip_game");
            _hud.m_loadingImage.sprite = tip;
            // The Hud skips setup on the second frame, so the sprite put in between must survive,
            // which shows the plugin only changes the background on the setup frame.
            _hud.UpdateBlackScreen(player, 0.02f);

            Assert.Same(tip, _hud.m_loadingImage.sprite);
        }

        [Fact]
        public void LogoGoesToTheBestScoringImageCentredHorizontally()
        {
            // The background scores as high as the best image and comes before it, so only its
            // exclusion keeps it from being taken for the logo. A weaker image comes last.
            _hud.m_loadingImage.gameObject.name = "ValheimLogoBackground";
            // ValheimCrest is set at x 0.2 between y 0.7 and 0.95. LogoShadow keeps the default
            // zero layout.
            Image best = CreateImage("ValheimCrest", CreateSprite("logo_main"));
            SetLayout(best.rectTransform, 0.2f, 0.7f, 0.95f);
            Image weaker = CreateImage("LogoShadow", CreateSprite("shadow"));

            Join("Bravilor Online", "127.0.0.1", 2456);
            RunLoadFrames();

            Assert.Equal("BravilorLogoSprite", best.sprite.name);
            // The original logo loses to the better-scoring image and keeps the game's sprite.
            Assert.Equal(GameLogo, _logo.sprite.name);
            Assert.Equal("shadow", weaker.sprite.name);
            Assert.Equal("BravilorLoadingSprite", _hud.m_loadingImage.sprite.name);

            RectTransform rt = best.rectTransform;
            // Centring changes only the horizontal values. Anchors (0.2, 0.7) and (0.2, 0.95)
            // become (0.5, 0.7) and (0.5, 0.95), pivot (0, 1) becomes (0.5, 1), and offset (40,
            // -30) becomes (0, -30).
            Assert.Equal(new Vector2(0.5f, 0.7f), rt.anchorMin);
            Assert.Equal(new Vector2(0.5f, 0.95f), rt.anchorMax);
            Assert.Equal(new Vector2(0.5f, 1f), rt.pivot);
            Assert.Equal(new Vector2(0f, -30f), rt.anchoredPosition);
        }

        [Fact]
        public void LogoIsLeftAloneWhenNoImageScoresHighEnough()
        {
            // The object and the sprite are renamed so the logo carries neither of its earlier
            // names, which leaves no image scoring high enough. The expected result is a warning
            // with the sprite unchanged.
            _logo.gameObject.name = "Emblem";
            _logo.sprite.name = "crest";

            Join("Bravilor Online", "127.0.0.1", 2456);
            RunLoadFrames();

            Assert.Equal("crest", _logo.sprite.name);
            Assert.Contains("[Warning:RenvaVik] Could not confidently identify the Valheim loading logo", _output.ToString());
        }

        [Fact]
        public void SpawnPutsTheGameLogoBackAndARespawnStaysVanilla()
        {
            Join("Bravilor Online", "127.0.0.1", 2456);
            // The spawn should put the game's logo back. The next load has no new join, so it
            // should stay vanilla.
            Spawn(RunLoadFrames());

            Assert.Equal(GameLogo, _logo.sprite.name);

            RunLoadFrames();

            Assert.Equal(GameBackground, _hud.m_loadingImage.sprite.name);
            Assert.Equal(GameLogo, _logo.sprite.name);
        }

        [Fact]
        public void UnloadPutsTheGameLogoBackAndRemovesThePatches()
        {
            Join("Bravilor Online", "127.0.0.1", 2456);
            Player player = RunLoadFrames();
            // The plugin is unloaded mid-load, before the spawn, and the game's logo must be back
            // at once. _plugin is set to null so Dispose does not destroy it again.
            UnityEngine.Object.Destroy(_plugin);
            _plugin = null;

            Assert.Equal(GameLogo, _logo.sprite.name);

            Spawn(player);
            // With the patches removed, even a matching join followed by a load leaves both game
            // sprites in place.
            Join("Bravilor Online", "127.0.0.1", 2456);
            RunLoadFrames();

            Assert.Equal(GameBackground, _hud.m_loadingImage.sprite.name);
            Assert.Equal(GameLogo, _logo.sprite.name);
        }

        private void Join(string name, string host, int port)
        {
            _startup.SetServerToJoin(new ServerJoinData(name, host, port));
            _startup.JoinServer();
        }

        /// <summary>
        /// The first frame sets up the load screen and the second is an ordinary frame after it.
        /// The player is returned unspawned so a test can end the load with Spawn.
        /// </summary>
        private Player RunLoadFrames()
        {
            // Each load brings a new player, who is not spawned until the load ends.
            Player player = new GameObject("Player").AddComponent<Player>();
            _hud.UpdateBlackScreen(player, 0.02f);
            _hud.UpdateBlackScreen(player, 0.02f);
            return player;
        }

        private void Spawn(Player player)
        {
            // The spawn ends the load, and the game hides its load screen on the next frame.
            player.OnSpawned();
            // On this frame the Hud clears its setup flag and hides the loading image.
            _hud.UpdateBlackScreen(player, 0.02f);
        }

        private Image CreateImage(string name, Sprite sprite)
        {
            GameObject imageObject = new GameObject(name);
            // Parenting to the Hud object makes each image one of its children, where the plugin
            // can search for it.
            imageObject.transform.SetParent(_hudObject.transform);
            Image image = imageObject.AddComponent<Image>();
            image.sprite = sprite;
            return image;
        }

        private static Sprite CreateSprite(string name)
        {
            // Every test sprite is 256x128, so a sprite of any other size must have come from
            // elsewhere, such as the plugin's PNGs.
            Sprite sprite = Sprite.Create(
                new Texture2D(256, 128, TextureFormat.RGBA32, false),
                new Rect(0f, 0f, 256f, 128f),
                new Vector2(0.5f, 0.5f),
                100f);
            sprite.name = name;
            return sprite;
        }

        /// <summary>
        /// The pivot is (0, 1) and the offset is (40, -30), so centring can be checked against
        /// known starting values.
        /// </summary>
        private static void SetLayout(RectTransform rt, float x, float yMin, float yMax)
        {
            // An off-centre layout, so centring shows in the horizontal values only.
            rt.anchorMin = new Vector2(x, yMin);
            rt.anchorMax = new Vector2(x, yMax);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(40f, -30f);
        }

        private static void AssertSprite(string name, float width, float height, Sprite sprite)
        {
            Assert.Equal(name, sprite.name);
            // The rect size is the only dimension the sprite keeps, so width and height are
            // checked as floats.
            Assert.Equal(width, sprite.rect.width);
            Assert.Equal(height, sprite.rect.height);
        }

        /// <summary>
        /// A server-join object that holds the IP only in a property of a list item, the port only
        /// in a nested field, and a reference to itself.
        /// </summary>
        private sealed class NestedServer : ServerJoinData
        {
            /// <summary>
            /// This list holds the Endpoint, so the IP can only be reached by searching list items.
            /// </summary>
            public readonly List<object> m_entries = new List<object>();
            /// <summary>
            /// This field points back to the same object, making a reference cycle.
            /// </summary>
            public NestedServer m_self;

            public NestedServer()
                : base("Other server", null, 0)
            {
                m_self = this;
            }
        }

        private sealed class Endpoint
        {
            /// <summary>
            /// The port is held in a private field of a private nested type, so it can only be
            /// reached through non-public members.
            /// </summary>
            private readonly Port _port = new Port();

            public string Address
            {
                // This value comes from a property with no backing field, so only a search that
                // reads properties finds it.
                get { return "203.0.113.10"; }
            }

            private sealed class Port
            {
                public int Number = 5914;
            }
        }
    }
}
