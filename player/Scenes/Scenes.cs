/*
 * Register maps each build index to a builder method through EngineHost.RegisterScene: index 0
 * goes to Boot and every other index is the numeric value of its GameManager.SceneIndex member.
 * Boot puts the managers on one object named "GameManager" (GameManager, SoundManager, input,
 * resolution, network, EOS, Steam and GGPO components) and makes a separate EventSystem object.
 */
using System.Linq;
using Footsies;
using FootsiesGGPO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FootsiesPlayer
{
    /// <summary>
    /// The build's scene list: a builder for each GameManager.SceneIndex that holds content.
    /// </summary>
    public static partial class Scenes
    {
        public static void Register()
        {
            EngineHost.RegisterScene(0, Boot);
            EngineHost.RegisterScene((int)GameManager.SceneIndex.Title, Title);
            EngineHost.RegisterScene((int)GameManager.SceneIndex.Battle, Battle);
            EngineHost.RegisterScene((int)GameManager.SceneIndex.MatchMakingUDP, MatchMaking);
            EngineHost.RegisterScene((int)GameManager.SceneIndex.Customize, Customize);
            EngineHost.RegisterScene((int)GameManager.SceneIndex.OnlineLobby, OnlineLobby);
            EngineHost.RegisterScene((int)GameManager.SceneIndex.BattleIntro, BattleIntro);
            EngineHost.RegisterScene((int)GameManager.SceneIndex.ArcadeEnd, ArcadeEnd);
        }

        // Build index 0: GameManager with its loading text and background, and the managers that
        // live for the whole run.
        static void Boot()
        {
            GameObject managers = Scene.Obj("GameManager");
            Image background = Scene.Obj("Background", managers.transform).AddComponent<Image>();
            background.material = new Material("FootsiesBackground");
            // The background Image and the fighter data list are handed to GameManager by field
            // name before Scene.Wire is called on it, the same order kept for every component the
            // builders set up.
            GameManager gameManager = managers.AddComponent<GameManager>();
            Scene.Set(gameManager, "background", background);
            Scene.Set(gameManager, "_fighterDataList", FighterDataList());
            Scene.Wire(gameManager);

            SoundManager sound = managers.AddComponent<SoundManager>();
            // Enum.GetNames lists names in value order, so clip i in each array is named after the
            // i-th BGMType or SEType name in that order.
            Scene.Set(sound, "bgmClips", System.Enum.GetNames(typeof(BGMType)).Select(n => new AudioClip(n)).ToArray());
            Scene.Set(sound, "seClips", System.Enum.GetNames(typeof(SEType)).Select(n => new AudioClip(n)).ToArray());
            managers.AddComponent<InputManager>();
            managers.AddComponent<ResolutionManager>();
            managers.AddComponent<NetworkService>();
            managers.AddComponent<EOSManager>();
            managers.AddComponent<SteamManager>();
            managers.AddComponent<GGPO>();

            GameObject eventSystem = Scene.Obj("EventSystem");
            eventSystem.AddComponent<EventSystem>();
            // Only the EventSystem object is passed to DontDestroyOnLoad here, so later scenes' UI
            // keeps receiving pointer and navigation input after a scene load.
            Object.DontDestroyOnLoad(eventSystem);
        }
    }
}
