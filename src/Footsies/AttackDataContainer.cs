/*
 * Serializable attack definitions, plus an asset that stores them as an array.
 */
using UnityEngine;

namespace Footsies {
	[System.Serializable]
	public class AttackData {
		public int attackID;
		public string attackName;
		public int damageActionID;
		public int guardActionID;
		public int parryActionID;
		public int numberOfHit;
		public int vitalHealthDamage;
		public int guardHealthDamage;
		public int hitStunFrame;
		public int guardStunFrame;
		public int guardBreakStunFrame;
		public int parryStunFrame;
		public bool isUnblockable;
	}

	[CreateAssetMenu]
	public class AttackDataContainer : ScriptableObject {

		public AttackData[] attackDataList;

	}
}
