using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;

namespace Footsies
{
    /// <summary>
    /// Builds a FighterData asset and its three containers from a JSON file (src/Data/fighter.json).
    /// The JSON holds the same fields as the Unity assets: "actions" (ActionData), "attacks"
    /// (AttackData), "motions" (motionID, sprite name, itemDataList), the base boxes and the
    /// starting health. Sprites are blank, named after the JSON's sprite name.
    /// The result is already set up (setupDictionary), so FighterData.current is set if it was empty.
    /// </summary>
    public static class FighterDataLoader
    {
        private class MotionEntry
        {
            public int motionID;
            public string sprite;
            public List<MotionData.ItemData> itemDataList;
        }

        private class FighterDataFile
        {
            public string name;
            public RectInt baseHurtbox;
            public RectInt basePushbox;
            public int startVitalHealth = 1;
            public int startGuardHealth = 3;
            public List<MotionEntry> motions = new List<MotionEntry>();
            public List<ActionData> actions = new List<ActionData>();
            public List<AttackData> attacks = new List<AttackData>();
        }

        private static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        public const string EMBEDDED_RESOURCE_NAME = "Footsies.Data.fighter.json";

        /// <summary>
        /// The game's fighter, from src/Data/fighter.json built into this assembly.
        /// </summary>
        public static FighterData LoadDefault()
        {
            using (Stream stream = typeof(FighterDataLoader).Assembly.GetManifestResourceStream(EMBEDDED_RESOURCE_NAME))
            using (StreamReader reader = new StreamReader(stream))
            {
                return LoadFromJson(reader.ReadToEnd());
            }
        }

        public static FighterData LoadFromJson(string json)
        {
            FighterDataFile file = JsonSerializer.Deserialize<FighterDataFile>(json, options);

            ActionDataContainer actionContainer = ScriptableObject.CreateInstance<ActionDataContainer>();
            actionContainer.actions = file.actions.ToArray();

            AttackDataContainer attackContainer = ScriptableObject.CreateInstance<AttackDataContainer>();
            attackContainer.attackDataList = file.attacks.ToArray();

            MotionDataContainer motionContainer = ScriptableObject.CreateInstance<MotionDataContainer>();
            List<MotionData> motions = new List<MotionData>();
            foreach (MotionEntry entry in file.motions)
            {
                MotionData motion = new MotionData();
                motion.motionID = entry.motionID;
                motion.sprite = new Sprite(entry.sprite ?? ("motion_" + entry.motionID));
                if (entry.itemDataList != null && entry.itemDataList.Count > 0)
                {
                    motion.itemDataList = entry.itemDataList;
                }
                else
                {
                    // Screens that draw items read itemDataList[0].
                    motion.itemDataList.Add(new MotionData.ItemData());
                }
                motions.Add(motion);
            }
            motionContainer.motionDataList = motions.ToArray();

            FighterData data = ScriptableObject.CreateInstance<FighterData>();
            data.name = file.name ?? "Fighter";
            data.baseHurtbox = file.baseHurtbox;
            data.basePushbox = file.basePushbox;
            data.startVitalHealth = file.startVitalHealth;
            data.startGuardHealth = file.startGuardHealth;
            data.actionDataContainer = actionContainer;
            data.attackDataContainer = attackContainer;
            data.motionDataContainer = motionContainer;
            data.setupDictionary();
            return data;
        }
    }
}
