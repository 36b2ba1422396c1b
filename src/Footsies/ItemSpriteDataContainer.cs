/*
 * Pairs an integer index with a sprite, kept as an array in a ScriptableObject asset created from
 * the asset menu.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Footsies
{
    [Serializable]
    public class ItemSpriteData
    {
        public int itemDataTransformIndex;
        public Sprite sprite;
    }
    
    [CreateAssetMenu]
    public class ItemSpriteDataContainer : ScriptableObject
    {
        public ItemSpriteData[] itemSpriteDataList;
    }
}
