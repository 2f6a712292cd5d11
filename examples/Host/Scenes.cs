// The host's two scenes, built as Unity would load them from the editor's scene files.
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using PimDeWitte.UnityMainThreadDispatcher;
using UnityEngine.SceneManagement;

/// <summary>
/// SceneManager calls these builders by name each time the scene is loaded.
/// </summary>
public static class Scenes
{
    public static void Register()
    {
        SceneManager.AddScene("Menu", BuildMenu);
        SceneManager.AddScene("Main", BuildMain);
    }

    /// <summary>The first scene. DontDestroy lives on, so loading "Menu" again adds nothing.</summary>
    public static void BuildMenu()
    {
        if (GameObject.Find("DontDestroy") != null) return;
        var dontDestroy = new GameObject("DontDestroy");
        dontDestroy.AddComponent<GameFacade>();
        dontDestroy.AddComponent<RoomManager>();
        dontDestroy.AddComponent<NetworkMgr>();
        dontDestroy.AddComponent<UnityMainThreadDispatcher>();
        var canvas = new GameObject("Canvas");
        canvas.transform.SetParent(dontDestroy.transform);
        canvas.AddComponent<AudioSource>();
        var network = new GameObject("NetworkManager");
        network.transform.SetParent(dontDestroy.transform);
        // NetworkManager and UnityTransport share one object because StartHost and StartClient
        // read the port and address with GetComponent<UnityTransport>.
        network.AddComponent<NetworkManager>();
        network.AddComponent<UnityTransport>();
    }

    /// <summary>The battlefield: a grid of ground boxes around the four start tiles and their ranges.</summary>
    public static void BuildMain()
    {
        new GameObject("Timer");
        new GameObject("RoadScope");
        var arm = new GameObject("CameraArm");
        // The grid runs from x -3 to 9 and z -9 to 3, so its middle is at (3, -3); the arm sits 20
        // units above it.
        arm.transform.position = new Vector3(3, 20, -3);
        var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
        cameraObject.transform.SetParent(arm.transform, false);
        // Turning 90 degrees about x points the camera straight down at the grid.
        cameraObject.transform.localEulerAngles = new Vector3(90, 0, 0);
        cameraObject.AddComponent<Camera>().orthographic = true;
        cameraObject.AddComponent<CameraMove>();

        var ground = new GameObject("Ground");
        int layer = LayerMask.NameToLayer("Ground");
        // 13 by 13 positions, less the hole at (1, -5), make 168 blocks, each on the Ground layer.
        for (int x = -3; x <= 9; x++)
            for (int z = -9; z <= 3; z++)
            {
                if (x == 1 && z == -5) continue; // 洞
                var block = new GameObject($"Block({x},{z})") { layer = layer };
                block.transform.SetParent(ground.transform, false);
                block.transform.localPosition = new Vector3(x, x == 0 && z == -5 ? 1 : 0, z); // 高台
                block.AddComponent<BoxCollider>();
                // Tags are placed by exact coordinates, so moving a tile means changing both
                // numbers here.
                if (x == 2 && z == -6) block.tag = "Collectibles-pink";
                if (x == 7 && z == 0) block.tag = "Collectibles-orange";
                if (x == 2 && z == -5) block.tag = "Commit";
            }
    }
}
