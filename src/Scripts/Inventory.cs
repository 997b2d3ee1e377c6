/*
 * Keeps a list of Item components capped at MaxSlots. AddItem returns false and adds nothing when
 * the list is full.
 */
using System.Collections.Generic;
using UnityEngine;

public class Inventory : MonoBehaviour
{
    public const int MaxSlots = 20;
    readonly List<Item> items = new();

    public bool AddItem(Item it)
    {
        if (items.Count >= MaxSlots) return false;
        items.Add(it);
        Debug.Log($"[Inv] {it.name} toegevoegd.");
        return true;
    }
}
