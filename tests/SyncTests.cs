/*
 * Tests FoodTweaks settings sync with the host's plug-in on one side and the test on the other,
 * connected over loopback with raw ZRpc. Packages carry a protocol int, then an admin flag and
 * settings text; World.Until pumps the given connections until its condition holds.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using FoodTweaks;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The plug-in's side runs in the example host; test code plays the other side over loopback.</summary>
public class SyncTests
{
    /// <summary>
    /// Writes the protocol, then each value as a bool or a string; any other type fails the string
    /// cast.
    /// </summary>
    private static ZPackage Package(int protocol, params object[] values)
    {
        var p = new ZPackage();
        p.Write(protocol);
        foreach (var v in values)
            if (v is bool b) p.Write(b); else p.Write((string)v);
        return p;
    }

    private static (ZRpc rpc, List<(bool admin, FoodData data)> got) Join(int port, string name)
    {
        var rpc = new ZRpc(new TcpClient("127.0.0.1", port));
        var got = new List<(bool, FoodData)>();
        // The protocol int is read and discarded, then the admin flag and the parsed settings text
        // are recorded.
        rpc.Register<ZPackage>(FoodSync.RPC, (r, p) => { p.ReadInt(); got.Add((p.ReadBool(), FoodData.Parse(p.ReadString()))); });
        var info = new ZPackage();
        info.Write(name);
        // PeerInfo carries the player name that the server checks against its admin list.
        rpc.Invoke("PeerInfo", info);
        return (rpc, got);
    }

    private static int FreePort()
    {
        // Port 0 makes the OS pick a free port, which is read and then released for the server to
        // use.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [Fact]
    public void Server_SendsSettingsAndAdminFlag_TakesChangesFromAdminsOnly()
    {
        int port = FreePort();
        World.Start("mult.health=2\n", null, "--server", port.ToString(), "--admins", "Anna");
        var (anna, toAnna) = Join(port, "Anna");
        var (bob, toBob) = Join(port, "Bob");
        World.Until(() => toAnna.Count == 1 && toBob.Count == 1, anna, bob);
        Assert.True(toAnna[0].admin);
        Assert.False(toBob[0].admin);
        Assert.Equal(2f, toBob[0].data.HealthMult);

        // Bob is not an admin, so his change is only logged; Anna's change is sent on to both
        // players, which brings each count to 2.
        bob.Invoke(FoodSync.RPC_SET, Package(1, "mult.health=5"));
        World.Until(() => World.Log.ToString().Contains("Ignored FoodTweaks settings from non-admin Bob"), anna, bob);
        anna.Invoke(FoodSync.RPC_SET, Package(1, "mult.health=3"));
        World.Until(() => toAnna.Count == 2 && toBob.Count == 2, anna, bob);

        Assert.Equal(3f, toBob[1].data.HealthMult);
        // A base of 30 with Anna's x3 gives 90, and the value is also saved to the file.
        Assert.Equal(90f, World.Shared("CookedMeat").m_food);
        Assert.Contains("mult.health=3", System.IO.File.ReadAllText(FoodTweaksPlugin.FilePath));
    }

    [Fact]
    public void Client_UsesServerSettings_DropsOtherProtocols_ClearsThemOnLeaving()
    {
        // The test listens as the server and the host connects to it as a client.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        World.Start(null, null, "--connect", "127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port, "--name", "Anna");
        var rpc = new ZRpc(server.AcceptTcpClient());
        server.Stop();

        // A package with protocol 2 is rejected and logged, and nothing is applied.
        rpc.Invoke(FoodSync.RPC, Package(2, true, "mult.health=9"));
        World.Until(() => World.Log.ToString().Contains("protocol 2 != 1"), rpc);
        Assert.False(FoodTweaksPlugin.HasServerData);

        rpc.Invoke(FoodSync.RPC, Package(1, false, "mult.health=2"));
        World.Until(() => FoodTweaksPlugin.HasServerData, rpc);
        Assert.Equal(60f, World.Shared("CookedMeat").m_food);
        // The admin flag was false, so the client may not edit the settings.
        Assert.False(FoodTweaksPlugin.CanEdit);

        // Leaving clears the server data and brings the local value of 30 back.
        Object.Destroy(ZNet.instance.gameObject);
        Assert.False(FoodTweaksPlugin.HasServerData);
        Assert.Equal(30f, World.Shared("CookedMeat").m_food);
    }
}
