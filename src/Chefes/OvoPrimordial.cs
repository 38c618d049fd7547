/*
 * Lets a player summon the boss by offering items at the primordial egg. While a living boss is
 * within 120 units, the hover text changes and interacting only shows a message. Otherwise it
 * counts the jelly by its shared item name, takes the required number, spawns the boss at
 * OndeNasce hunting players, and sends an effect and a message.
 */
using CysaNia.Itens;
using UnityEngine;

namespace CysaNia.Chefes;

/// <summary>
/// O Ovo Primordial: recebe três Geleias da Ninhada e chama a Mãe no Ninho.
/// </summary>
internal sealed class OvoPrimordial : MonoBehaviour, Hoverable, Interactable
{
    public string GetHoverName() => "Ovo Primordial";
    public float GetHoverOffset() => 0f;
    public string GetHoverText()
    {
        if (MaeVivaPerto()) return "Ovo Primordial\n<color=#a3a>A Mãe está desperta</color>";
        return Localization.instance.Localize($"Ovo Primordial\n[<color=yellow><b>$KEY_Use</b></color>] Oferecer {MaeDaNinhada.GeleiasParaChamar} Geleias da Ninhada");
    }

    /// <summary>Estando a Mãe viva por perto, o Ovo não chama outra.</summary>
    private bool MaeVivaPerto()
    {
        // Distance is measured from the egg, not from the spawn point. A match needs the boss
        // prefab name and a living character.
        foreach (var c in Character.GetAllCharacters())
            if (c != null && !c.IsDead()
                && Utils.GetPrefabName(c.gameObject) == MaeDaNinhada.Prefab
                && Vector3.Distance(c.transform.position, transform.position) < 120f) return true;
        return false;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // A held key press and any user that is not a player are ignored.
        if (hold || user is not Player p) return false;
        if (MaeVivaPerto()) { p.Message(MessageHud.MessageType.Center, "A Mãe já está desperta.", 0, null); return true; }

        var inv = p.GetInventory();
        // If the jelly prefab is missing, this is null, and the player gets the request message.
        var geleia = Materiais.Prefab("Helheim_GeleiaDaNinhada")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
        if (geleia == null || inv.CountItems(geleia, -1, true) < MaeDaNinhada.GeleiasParaChamar)
        {
            p.Message(MessageHud.MessageType.Center,
                $"O ovo pede {MaeDaNinhada.GeleiasParaChamar} Geleias da Ninhada. Os Soldados e os Gjall da Mata as carregam.", 0, null);
            return true;
        }

        inv.RemoveItem(geleia, MaeDaNinhada.GeleiasParaChamar, -1, true);
        var mae = ZNetScene.instance.GetPrefab(MaeDaNinhada.Prefab);
        var pos = MaeDaNinhada.OndeNasce();
        // The rotation turns GiroDoNinho half a turn about Y, so the boss faces back the way the
        // Ninho faces.
        var chefe = UnityEngine.Object.Instantiate(mae, pos, MaeDaNinhada.GiroDoNinho() * Quaternion.Euler(0f, 180f, 0f));
        if (chefe.GetComponent<MonsterAI>() is { } ai) ai.SetHuntPlayer(true);
        if (ZNetScene.instance.GetPrefab("fx_Queen_Death") is { } fx)
            UnityEngine.Object.Instantiate(fx, pos, Quaternion.identity);
        Player.MessageAllInRange(transform.position, 90f, MessageHud.MessageType.Center,
            "A Mãe da Ninhada desperta.", null);
        Plugin.Log.LogInfo("[Mae] invocada no Ovo Primordial.");
        return true;
    }

    /// <summary>
    /// Using an item on the egg is not handled, and the offering goes only through Interact.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
