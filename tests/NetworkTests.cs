/*
 * Checks the three named RPCs that keep the set of bird characters in sync between server and
 * clients. Game.Connect returns a ZRpc that stands for a remote peer. Listen registers a State
 * handler on it to collect every broadcast set, and Packet builds State payloads by hand,
 * including malformed ones. The server tests invoke Toggle and Query from peers and count the
 * broadcasts. The client test plays the server's side and checks which State packets the local
 * player accepts and when it sends Query or Toggle again.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BIRDUP.Tests
{
    public class NetworkTests
    {
        const string Query = "BIRDUP_BirdQuery", Toggle = "BIRDUP_BirdToggle", State = "BIRDUP_BirdState";
        // The sets of bird characters that a remote machine receives.
        static List<ZDOID[]> Listen(ZRpc far)
        {
            var sets = new List<ZDOID[]>();
            // Decodes a State packet as an int count followed by that many ZDOIDs, the same layout
            // Packet writes.
            far.Register<ZPackage>(State, (_, packet) => sets.Add(Enumerable.Range(0, packet.ReadInt()).Select(_ => packet.ReadZDOID()).ToArray()));
            return sets;
        }
        /// <summary>
        /// Writes count apart from ids, so a test can send a count that disagrees with the ids that
        /// follow.
        /// </summary>
        static ZPackage Packet(int count, params ZDOID[] ids)
        {
            var packet = new ZPackage();
            packet.Write(count);
            foreach (var id in ids) packet.Write(id);
            return packet;
        }

        [Fact]
        public void ServerTakesARemoteToggleAndPublishesTheSet()
        {
            Host.Start();
            var remote = Game.SpawnPlayer(2, new Vector3(3, 0, 0));
            var far = Game.Connect(2, remote);
            var sets = Listen(far);
            // A frame lets the server register the new peer before it accepts a toggle.
            Loop.Frame();
            far.Invoke(Toggle, true);
            Assert.True(Host.IsBird(remote));
            // The server broadcasts at once, so the set arrives before Invoke returns.
            Assert.Equal(new[] { remote.GetZDOID() }, sets.Last());
            int count = sets.Count;
            Loop.Run(4.1f);
            // Two more broadcasts arrive within 4.1 s without any request.
            Assert.Equal(count + 2, sets.Count);
            far.Invoke(Query);
            far.Invoke(Query);
            // Two queries in the same frame add only one broadcast.
            Assert.Equal(count + 3, sets.Count);
        }

        [Fact]
        public void ServerIgnoresUnreadyAndHostClaimingPeersAndRejectsAForeignCharacter()
        {
            var player = Host.Start();
            var remote = Game.SpawnPlayer(2, Vector3.zero);
            // unready is connected but not ready, impostor claims the host's own peer id 1, and
            // stranger is peer 3 naming peer 2's character.
            var unready = Game.Connect(2, remote, ready: false);
            var impostor = Game.Connect(1, player);
            var stranger = Game.Connect(3, remote);
            var sets = Listen(stranger);
            Loop.Frame();
            sets.Clear();
            unready.Invoke(Toggle, true);
            impostor.Invoke(Toggle, true);
            // Neither the unready peer nor the one claiming the host id gets any reply.
            Assert.Empty(sets);
            stranger.Invoke(Toggle, true);
            // A peer toggling a character it does not own gets one reply, an empty set, and nobody
            // becomes a bird.
            Assert.Empty(sets.Single());
            Assert.False(Host.IsBird(remote) || Host.IsBird(player));
        }

        [Fact]
        public void ServerDropsTheBirdOfAPlayerWhoLeftWithinHalfASecond()
        {
            Host.Start();
            var remote = Game.SpawnPlayer(2, Vector3.zero);
            var far = Game.Connect(2, remote);
            var sets = Listen(Game.Connect(3));
            Loop.Frame();
            far.Invoke(Toggle, true);
            Assert.True(Host.IsBird(remote));
            // Removing the peer acts as a disconnect. Within .52 s the server drops that bird and
            // publishes an empty set to the others.
            ZNet.instance.m_peers.RemoveAt(0);
            Loop.Run(.52f);
            Assert.False(Host.IsBird(remote));
            Assert.Empty(sets.Last());
        }

        [Fact]
        public void ClientTakesStateOnlyFromTheServerAndResendsAStop()
        {
            ZRpc server = null;
            int queries = 0;
            var stops = new List<bool>();
            // Runs the local player as client peer 2. The callback connects peer 1 as the server
            // and records the queries and toggles it receives.
            var player = Host.Start(false, 2, () =>
            {
                server = Game.Connect(1);
                server.Register(Query, _ => queries++);
                server.Register<bool>(Toggle, (_, enable) => stops.Add(enable));
            });
            // The client sends one query as it starts.
            Assert.Equal(1, queries);
            var me = player.GetZDOID();
            server.Invoke(State, Packet(1, me));
            Loop.Run(2.1f);
            // A second query follows within 2.1 s, and the set naming this player has made it a
            // bird.
            Assert.Equal(2, queries);
            Assert.True(Host.IsBird(player));
            // A count out of range, trailing bytes or another sender leave the set as it was.
            server.Invoke(State, Packet(-1));
            server.Invoke(State, Packet(0, me));
            var other = Game.Connect(3);
            Loop.Frame();
            other.Invoke(State, Packet(0));
            Assert.True(Host.IsBird(player));
            // Swimming ends bird form on the client, which sends only stop requests and never a
            // start.
            player.m_swimming = true;
            Loop.Run(.1f);
            int sent = stops.Count;
            Assert.DoesNotContain(true, stops);
            // A stale set that still names the player does not restore the form, and within .5 s
            // the client sends the stop once more.
            server.Invoke(State, Packet(1, me));
            Assert.False(Host.IsBird(player));
            Loop.Run(.5f);
            Assert.Equal(sent + 1, stops.Count);
            // Once the server's set leaves the player out, no more stops are sent.
            server.Invoke(State, Packet(0));
            Loop.Run(1);
            Assert.Equal(sent + 1, stops.Count);
            // Unanswered queries let the state lapse after 8 s.
            Assert.True(Plugin.Instance.Birds.CanUse);
            // With its queries unanswered, the state lapses 8 s after the last State, and CanUse
            // turns false.
            Loop.Run(7.1f);
            Assert.False(Plugin.Instance.Birds.CanUse);
        }

        [Fact]
        public void RemoteBirdShowsItsModelAndHidesItsIdentity()
        {
            Host.Start();
            var remote = Game.SpawnPlayer(2, new Vector3(3, 0, 0));
            var other = Game.SpawnPlayer(3, new Vector3(-3, 0, 0));
            var far = Game.Connect(2, remote);
            Game.Connect(3, other);
            Loop.Frame();
            far.Invoke(Toggle, true);
            Loop.Frame();
            var visual = Host.Visual(remote);
            var models = new[] { visual.Find("flying(Clone)").gameObject, visual.Find("landed(Clone)").gameObject };
            Assert.Equal((false, true), (models[0].activeSelf, models[1].activeSelf));
            // The landed flag, stored in the ZDO under the stable hash of its key, decides which
            // of the two models is active.
            remote.GetComponent<ZNetView>().GetZDO().Set("BIRDUP.bird.landed".GetStableHashCode(), false);
            Loop.Frame();
            Assert.Equal((true, false), (models[0].activeSelf, models[1].activeSelf));
            ZNet.instance.m_players.AddRange(new[] { remote, other }.Select(p => new ZNet.PlayerInfo { m_characterID = p.GetZDOID(), m_publicPosition = true }));
            var map = new List<ZNet.PlayerInfo>();
            ZNet.instance.GetOtherPublicPlayers(map);
            // The bird is left out of the public players shown on the map.
            Assert.Equal(other.GetZDOID(), map.Single().m_characterID);
            // The bird gets no enemy HUD and empty hover texts, while the other player shows its
            // name.
            Assert.Equal((false, "", ""), (EnemyHud.TestShow(remote), remote.GetHoverName(), remote.GetHoverText()));
            Assert.Equal((true, "Viking", "Viking"), (EnemyHud.TestShow(other), other.GetHoverName(), other.GetHoverText()));
        }
    }
}
