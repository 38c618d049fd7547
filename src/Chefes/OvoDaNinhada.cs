using UnityEngine;

namespace CysaNia.Chefes;

/// <summary>O Ovo da postura: choca a ninhada enquanto a Mãe vive por perto;
/// sem ela, some.</summary>
internal sealed class OvoDaNinhada : MonoBehaviour
{
    internal const float Intervalo = 9f;

    private ZNetView _nv;
    /// <summary>
    /// Starting at 5 makes the first hatch about 4 s after the egg appears.
    /// </summary>
    private float _t = 5f;
    private float _sozinho;
    private float _relogio;
    private readonly System.Collections.Generic.List<Character> _filhos = new();

    private void Awake()
    {
        _nv = GetComponent<ZNetView>();
    }

    private void Update()
    {
        // Only the owner spawns creatures and times the despawn, so peers do not hatch duplicates.
        if (_nv == null || !_nv.IsValid() || !_nv.IsOwner()) return;   // só o dono choca

        var dt = Time.deltaTime;
        _relogio += dt;
        // Uma conta a cada segundo, o tempo acumulado junto.
        if (_relogio < 1f) return;
        dt = _relogio;
        _relogio = 0f;

        // Seeing the boss alive within 90 m resets the timer; after 20 s without it, the egg is
        // destroyed over the network.
        _sozinho = MaeViva() ? 0f : _sozinho + dt;
        if (_sozinho > 20f)
        {
            ZNetScene.instance.Destroy(gameObject);     // sem a Mãe, o ovo some
            return;
        }

        _t += dt;
        if (_t < Intervalo) return;
        _t = 0f;

        // The list is local and not saved, so a new owner starts with no children and may hatch up
        // to 2 more.
        _filhos.RemoveAll(c => c == null || c.IsDead());
        if (_filhos.Count >= 2) return;                  // a ninhada do ovo cabe em 2

        var prefab = ZNetScene.instance.GetPrefab("Helheim_Carrapato");
        if (prefab == null) return;
        var pos = transform.position + UnityEngine.Random.insideUnitSphere * 2f;
        // Ground height plus 0.3 m keeps the creature from spawning inside the terrain.
        pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 0.3f;
        var carrapato = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
        if (carrapato.GetComponent<MonsterAI>() is { } ai) ai.SetHuntPlayer(true);
        if (carrapato.GetComponent<Character>() is { } c) _filhos.Add(c);
    }

    private bool MaeViva()
    {
        foreach (var c in Character.GetAllCharacters())
            if (c != null && !c.IsDead()
                && Utils.GetPrefabName(c.gameObject) == MaeDaNinhada.Prefab
                && Vector3.Distance(c.transform.position, transform.position) < 90f) return true;
        return false;
    }
}
