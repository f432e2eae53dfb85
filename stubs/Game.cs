// Stand-in for the game: the main menu's join and world-start steps, the player's spawn and the
// HUD's load screen, as far as the plugin patches or reads them. It joins no server and loads no
// world.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The server that the join list hands to FejdStartup.SetServerToJoin.
/// </summary>
public class ServerJoinData
{
    public string m_name;
    public string m_host;
    public int m_port;

    public ServerJoinData(string name, string host, int port)
    {
        m_name = name;
        m_host = host;
        m_port = port;
    }
}

// The patched methods are kept from inlining, so a call from the host always runs the patches,
// as the engine's compiler keeps them in the game.
public class FejdStartup : MonoBehaviour
{
    // The stand-in connects to no server and starts no world: these steps only mark the points
    // in the game's menu flow where the plugin's patches run.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetServerToJoin(ServerJoinData serverData)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void JoinServer()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWorldStart()
    {
    }
}

public class Player : MonoBehaviour
{
    internal bool m_spawned;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        m_spawned = true;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public Image m_loadingImage;

    // The game's own loading background, which each set-up of the load screen shows again.
    public Sprite m_loadingSprite;

    private bool m_haveSetupLoadScreen;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBlackScreen(Player player, float dt)
    {
        if (player == null || !player.m_spawned)
        {
            // The load screen is set up once per load, on the first frame before the spawn.
            if (!m_haveSetupLoadScreen)
            {
                m_haveSetupLoadScreen = true;
                m_loadingImage.sprite = m_loadingSprite;
                m_loadingImage.gameObject.SetActive(true);
            }

            return;
        }

        m_haveSetupLoadScreen = false;
        m_loadingImage.gameObject.SetActive(false);
    }
}
