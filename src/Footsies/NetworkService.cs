/*
 * Singleton holding the local player's online name, plus the IDs, names and customize strings of
 * the two players in an online battle. The name is cut to 15 characters and saved to PlayerPrefs
 * on every change.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using Epic.OnlineServices;

namespace Footsies
{
	public class NetworkService : Singleton<NetworkService> {

		public string onlinePlayerName { get; private set; } = "FOOTSIES PLAYER";
		public bool isLoggedIn { get { return Singleton<EOSManager>.Instance.isLoggedIn; } }
		public static string SAVE_ONLINE_NAME = "SAVE_ONLINE_NAME";
		public List<ProductUserId> onlineBattleIdList { get; set; } = new();
		public string onlineBattlePlayer1Name { get; set; } = "P1";
		public string onlineBattlePlayer2Name { get; set; } = "P2";
		public string onlineBattlePlayer1Customize { get; set; } = GameManager.CUSTOMIZE_DEFAULT;
		public string onlineBattlePlayer2Customize { get; set; } = GameManager.CUSTOMIZE_DEFAULT;
		public bool showLobbyId { get; set; } = true;

		void Awake()
		{
		}

		void Start()
		{
		}

		/// <summary>
		/// Picks the name in order: a fixed default, then the Steam client name when Steam is
		/// initialized, then any name saved earlier, which overrides both.
		/// </summary>
		public void SetDefaultOnlinePlayerName()
		{
			string defaultName = "FOOTSIES_PLAYER";
			if (Singleton<SteamManager>.Instance.isInitialized)
			{
				defaultName = Steamworks.SteamClient.Name;
			}
			defaultName = PlayerPrefs.GetString(SAVE_ONLINE_NAME, defaultName);
			SetOnlinePlayerName(defaultName);
		}

		public void SetOnlinePlayerName(string name)
		{
			// Example: a 20-character name keeps only its first 15 characters, and that shortened
			// name is what gets saved.
			if(name.Length > 15)
	        {
				name = name.Substring(0, 15);
	        }
			onlinePlayerName = name;
			PlayerPrefs.SetString(SAVE_ONLINE_NAME, onlinePlayerName);
			Debug.Log("SetOnlinePlayerName: " + name);
		}

		/// <summary>
		/// Deletes each listed word wherever it occurs, ignoring case and even inside longer words,
		/// and puts nothing in its place.
		/// </summary>
		public static string replaceBannedWords(string text)
		{
			var options = RegexOptions.IgnorePatternWhitespace |
					  RegexOptions.IgnoreCase;
			return Regex.Replace(text, @"(fuck|sex|shit|penis|pussy|nigger|nigga)", "", options);
		}
	}
}
