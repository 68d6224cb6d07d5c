/*
 * Declares a serializable record of one mini unit's purchase flag, purchase order, level and
 * upgrade count, plus a three-value show-condition enum.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class PurchaseButtonAreaController : MonoBehaviour
{
    [System.Serializable]
    private class MiniUnitSaveData
    {
        public string miniUnitName;
        public bool isPurchased;
        public int purchaseOrder;
        public int level;
        public int currentUpgradeCount;
    }

    public enum ShowCondition
    {
        GameStart,
        RequiredMainUnitLevel,
        Never
    }
}
