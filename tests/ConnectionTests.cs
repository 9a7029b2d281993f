/*
 * Each test runs the example as a dedicated server in its own process, then talks to it from this
 * process either as a client with the plug-in or through RawPeer, a bare connection sending
 * hand-built calls. Results are read from the server's captured log, this process's output, or the
 * call names RawPeer has collected. Until polls for up to fifteen seconds, running a frame between
 * checks wherever the answer has to be read in this process.
 */
namespace ZalleVan.Tests;

using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using Example;
using Xunit;

public class ConnectionTests : GameTest
{
    [Fact]
    public void SameVersionIsValidatedAndLetInAnotherIsRefused()
    {
        Server server = StartServer(GameRoot());
        Join(GameRoot(), "Alice");
        // No frame is needed here: the server process runs its own frames, and the client's
        // PeerInfo was sent on connect.
        Until(() => server.Log.Contains("Peer Alice"));
        Assert.Contains("Client's version is the same as server's, peer validated.", server.Log);

        var mallory = new RawPeer(server.Port, "0.0.1");
        // RawPeer's connection is read only in its Update, so each poll calls it.
        Until(() => mallory.Received.Contains("Error 3"), mallory.Update);
        Until(() => server.Log.Contains("Invalid peer, aborting"));
        Assert.DoesNotContain("Peer Mallory", server.Log);
    }

    [Fact]
    public void DisconnectedPeerIsDroppedFromTheValidated()
    {
        Server server = StartServer(GameRoot());
        Join(GameRoot(), "Alice");
        Until(() => server.Log.Contains("peer validated"));
        // The client's only peer is the server, so this closes its connection; the server sees the
        // close on a later frame and drops the peer.
        ZNet.instance.Disconnect(ZNet.instance.GetPeer(ZRoutedRpc.instance.GetServerPeerID()));
        Until(() => server.Log.Contains("Removing DC'd peer index from list"));
    }

    [Fact]
    public void SyncAnswersAKnownPeerAndSendsAnUnknownOneABadRequest()
    {
        Server server = StartServer(GameRoot());
        ZalleVan plugin = Join(GameRoot(), "Alice");
        // The Info line comes from the plug-in in this process, so client frames must run for it
        // to appear.
        Until(() => Output.Contains("[Info   :ZalleVan] ˤ"), () => Program.Frame(plugin));

        // A null version means the server gets no version call from this peer.
        var stranger = new RawPeer(server.Port, null);
        stranger.Routed("RPC_ReqSyncBypassCheck");
        Until(() => stranger.Received.Contains("RPC_RespBadRequestMsg"), stranger.Update);
        Assert.DoesNotContain("RPC_RespWebhookData", stranger.Received);
    }

    [Fact]
    public void BadRequestNoticeFromTheServerIsAChatLineAndFromOthersNothing()
    {
        StartServer(GameRoot());
        ZalleVan plugin = Join(GameRoot(), "Alice");
        Settle(plugin);
        Assert.Contains("[Chat] Ͷ: ΝOh no..Σ", Output);

        ClientBypassCheck.RPC_EventBadRequestMsgAntiCheat(4242, Text("Spoofed"));
        ClientBypassCheck.RPC_EventBadRequestMsgAntiCheat(ZRoutedRpc.instance.GetServerPeerID(), Text(""));
        Assert.DoesNotContain("Spoofed", Output);
        Assert.Single(Output.Split('\n'), line => line.StartsWith("[Chat]"));
    }

    private static ZPackage Text(string text)
    {
        var pkg = new ZPackage();
        pkg.Write(text);
        // Rebuilt from its bytes so reading starts at 0; the written package's stream sits at its
        // end.
        return new ZPackage(pkg.GetArray());
    }

    // A peer without the plug-in: it sends what it is told to, and keeps the names of the calls
    // that reach it.
    private sealed class RawPeer
    {
        private const long Uid = 4242;
        private readonly ZRpc rpc;
        private long serverId;

        public RawPeer(int port, string version)
        {
            rpc = new ZRpc(new ZSocket(new TcpClient("127.0.0.1", port)));
            rpc.Register<int>("Error", (_, error) => Received.Add("Error " + error));
            rpc.Register<ZPackage>("PeerInfo", (_, info) => serverId = info.ReadLong());
            rpc.Register<ZPackage>("RoutedRPC", (_, routed) =>
            {
                // Skips the sender and target uids to reach the method name.
                routed.ReadLong();
                routed.ReadLong();
                Received.Add(routed.ReadString());
            });
            if (version != null)
                rpc.Invoke("Renberex_AntiCheat_Version", Text(version));
            var peerInfo = new ZPackage();
            peerInfo.Write(Uid);
            peerInfo.Write("Mallory");
            rpc.Invoke("PeerInfo", peerInfo);
        }

        public List<string> Received { get; } = new List<string>();

        public void Routed(string method)
        {
            Until(() => serverId != 0, Update);
            var pkg = new ZPackage();
            pkg.Write(Uid);
            pkg.Write(serverId);
            pkg.Write(method);
            pkg.Write(new ZPackage());
            rpc.Invoke("RoutedRPC", pkg);
        }

        public void Update()
        {
            rpc.Update();
            Thread.Sleep(10);
        }
    }
}
