/*
 * Defines an asset holding a list of motion entries, each pairing a numeric ID and sprite with
 * per-item offset and rotation values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Footsies
{
	[CreateAssetMenu]
	public class MotionDataContainer : ScriptableObject
	{
		public MotionData[] motionDataList;
	}

	[Serializable]
	public class MotionData
	{
		[Serializable]
		public class ItemData
		{
			public Vector2 offset = Vector2.zero;
			public Vector3 rotation = Vector3.zero;
		}

		public int motionID = 0;
		public Sprite sprite = null;
		public List<ItemData> itemDataList = new();
	}
}
