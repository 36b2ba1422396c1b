using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Footsies.Tests
{
    /// <summary>
    /// The direct-IP screen (scene 6) against the local STUN server that .ci/stun starts (coturn on
    /// 127.0.0.1:19302, stun.l.google.com mapped to 127.0.0.1 in /etc/hosts). The opponent is always
    /// 127.0.0.1, the same public address, so the code skips the UPnP mapping.
    /// </summary>
    public class MatchMakingTests
    {
        const string StunHost = "stun.l.google.com";
        const string Hosts = "/etc/hosts";

        // The address the hosts file gives the STUN name (its first line naming it), or null.
        static IPAddress StunAddress()
        {
            return File.ReadLines(Hosts)
                .Select(l => l.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Where(w => w.Length > 1 && w.Skip(1).Contains(StunHost))
                .Select(w => IPAddress.Parse(w[0]))
                .FirstOrDefault();
        }

        // Boots to the title, then opens the screen through GameManager.LoadMatchMakingScene; only
        // once the STUN name is known to stay on this machine.
        static Game Open()
        {
            IPAddress stun = StunAddress();
            Assert.True(stun != null && IPAddress.IsLoopback(stun), StunHost + " must map to 127.0.0.1 in " + Hosts + " (run .ci/stun)");
            Game game = new Game().Boot();
            for (int i = 0; i < 30 && EngineHost.activeSceneIndex != (int)GameManager.SceneIndex.Title; i++) Game.Frames(1);
            GameManager.Instance.LoadMatchMakingScene();
            Game.Frames(1);
            return game;
        }

        [Fact]
        public void StunAnswerIsShownBadFieldsAreLoggedAndHostLoadsTheOnlineBattle()
        {
            using Game game = Open();
            string screen = game.Run("show");
            Assert.False(screen.Contains("UDP blocked"), "no STUN answer from 127.0.0.1:19302 (run .ci/stun)");
            string port = Regex.Match(screen, "myPortInputField \\[input\\]: \"(\\d+)\"").Groups[1].Value;
            // Loopback shows the socket as it is: this machine's address and the port it bound.
            Assert.Contains("MatchMaking/myPublicIPText [input]: \"127.0.0.1\"", screen);
            Assert.Contains("MatchMaking/myPublicPortText [input]: \"" + port + "\"", screen);
            Assert.Contains("MatchMaking/logText: \"STUN connection result: OpenInternet\"", screen);

            Assert.Contains("Invalid Opponent IP: \"", game.Run("click startHostButton", "wait 1", "show"));
            game.Run("click opponentIPInputField", "type 127.0.0.1", "click opponentPortInputField", "type 75x");
            screen = game.Run("click startHostButton", "wait 1", "show");
            Assert.Contains("Invalid Opponent Port: 75x\"", screen);
            Assert.StartsWith("scene 6", screen);

            // Clicking into the field selects the bad port, so the new one replaces it.
            game.Run("click opponentPortInputField", "type 7500", "click startHostButton", "wait 2");
            Assert.Equal((int)GameManager.SceneIndex.Battle, EngineHost.activeSceneIndex);
            Assert.Equal(BattleMode.OnlineVsHost, GameManager.Instance.battleMode);
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, int.Parse(port)), GameManager.Instance.MyLocalIPEndPoint);
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 7500), GameManager.Instance.OpponentIPEndPoint);
        }

        [Fact]
        public void JoinLoadsTheOnlineBattleAsJoiner()
        {
            using Game game = Open();
            game.Run("click opponentIPInputField", "type 127.0.0.1", "click opponentPortInputField", "type 7500", "click joinHostButton", "wait 2");
            Assert.Equal((int)GameManager.SceneIndex.Battle, EngineHost.activeSceneIndex);
            Assert.Equal(BattleMode.OnlineVsJoin, GameManager.Instance.battleMode);
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 7500), GameManager.Instance.OpponentIPEndPoint);
        }

        // No STUN answer: for this test the hosts file points the STUN name at 127.0.0.2, where
        // nothing listens (coturn listens on 127.0.0.1 only), so the requests go unanswered as behind
        // a UDP-blocking firewall. The file is written back afterwards.
        [Fact]
        public void WithoutStunAnswerTheBlockedMessageShowsAndCancelReturnsToTitle()
        {
            string hosts = File.ReadAllText(Hosts);
            try
            {
                Regex stunLine = new Regex("^[^#]*\\s" + Regex.Escape(StunHost) + "(\\s|$)");
                File.WriteAllLines(Hosts, hosts.TrimEnd('\n').Split('\n').Select(l => stunLine.IsMatch(l) ? "127.0.0.2 " + StunHost : l));
                using Game game = Open();
                string screen = game.Run("show");
                Assert.Contains("MatchMaking/logText: \"ERROR: UDP blocked. Cannot get public ip/port\"", screen);
                Assert.Contains("MatchMaking/myPublicIPText [input]: \"\"", screen);
                // Join with no public IP is refused and logged, not left waiting.
                game.Run("click opponentIPInputField", "type 127.0.0.1", "click opponentPortInputField", "type 7500");
                Assert.Contains("MatchMaking/logText: \"ERROR: UDP blocked. Cannot get public ip/port\\nInvalid My Public IP: \"", game.Run("click joinHostButton", "wait 2", "show"));
                Assert.Contains("MainMenu/menuSpriteImage <menuSpriteArcade>", game.Run("click cancelButton", "wait 2", "show"));
                Assert.Equal((int)GameManager.SceneIndex.Title, EngineHost.activeSceneIndex);
            }
            finally
            {
                File.WriteAllText(Hosts, hosts);
            }
        }
    }
}
