/*
 * Registers one test case, in group "helheim", that checks three sword traits in a row against
 * stationary guardians spawned four metres in front of the player. Each part equips its sword,
 * adding one to the inventory if none is there. It spawns its targets and strikes them through
 * Character.Damage with a HitData built by Golpe. It then checks health, status effects and the
 * counters kept in Itens.Tracos and in the larvae death patch, and removes its targets. The player
 * first waits to be ready and is taken to tier 9 with god mode on. God mode is turned off at the
 * end.
 */
using System.Collections;
using UnityEngine;

namespace CysaNia.Testing
{
    /// <summary>
    /// Três traços do modo Helheim nas armas das linhas.
    ///
    /// Pacto       — Espada de Hel somando até +PactoMaximo com a Corrupção cheia,
    ///               contra o golpe seco com ela zerada.
    /// Sobrecarga  — Espada da Brasa Negra embolsando golpes: o HUD conta, e o
    ///               golpe seguinte descarrega, queimando os vizinhos e zerando a carga.
    /// Infestação  — Espada da Ninhada deixando larvas no alvo (Chama Negra junto)
    ///               que, na morte, pulam para o vizinho.
    ///
    /// Por isso: PersonagemPronto antes de começar.
    /// </summary>
    internal static class TracosTests
    {
        private const string G = "helheim";

        internal static void Registrar()
        {
            T.Registrar(G, "tracos: Pacto, Sobrecarga e Infestacao nas armas das linhas",
                Tudo);
        }

        private static Player Eu => Player.m_localPlayer;

        private static IEnumerator Empunha(string prefab)
        {
            Eu.UnequipAllItems();
            Inventory inv = Eu.GetInventory();
            // The sword is found by its drop-prefab name. When none is carried, one is added and
            // the search is repeated.
            ItemDrop.ItemData it = inv.GetAllItems()
                .Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
            if (it == null)
            {
                inv.AddItem(prefab, 1, 1, 0, 0L, "", false, false);
                it = inv.GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
            }
            Eu.EquipItem(it, true);
            yield return T.Espera(0.6f);
        }

        /// <summary>Manequim parado — o Guardiao sem IA, para o golpe
        /// cair onde o teste aponta.</summary>
        private static Character Alvo(Vector3 onde)
        {
            // Only x and z of the given point matter: y is replaced by the ground height there
            // plus 0.3 m.
            onde.y = ZoneSystem.instance.GetGroundHeight(onde) + 0.3f;
            GameObject go = UnityEngine.Object.Instantiate(
                ZNetScene.instance.GetPrefab("Helheim_Guardiao"), onde, Quaternion.identity);
            go.GetComponent<BaseAI>().enabled = false;
            return go.GetComponent<Character>();
        }

        private static void Some(Character c)
        {
            if (c == null) return;
            ZNetView zn = c.GetComponent<ZNetView>();
            // Ownership of the object's network data is claimed before ZNetScene destroys it. A
            // target whose view is missing or invalid is left in place.
            if (zn != null && zn.IsValid()) { zn.ClaimOwnership(); ZNetScene.instance.Destroy(c.gameObject); }
        }

        /// <summary>Um golpe de corte pelo caminho completo, como o da espada.</summary>
        private static float Golpe(Character alvo, float corte)
        {
            // The return value is the health lost between these two reads. Only damage applied
            // within the Damage call counts; damage over time is measured separately later.
            float antes = alvo.GetHealth();
            HitData h = new HitData();
            h.m_damage.m_slash = corte;
            h.m_point = alvo.GetCenterPoint();
            h.m_dir = (alvo.transform.position - Eu.transform.position).normalized;
            h.SetAttacker(Eu);
            alvo.Damage(h);
            return antes - alvo.GetHealth();
        }

        private static IEnumerator Tudo()
        {
            yield return T.PersonagemPronto();
            yield return RetratoTests.PreparaNoTier(9);
            Eu.SetGodMode(true);
            Abertura.Raid.Recolhe(Eu.transform.position, 60f);
            Transform eu = Eu.transform;
            // frente is fixed at this moment, while eu.right is read again each time a neighbour
            // is placed.
            Vector3 frente = eu.position + eu.forward * 4f;

            // ── Pacto ────────────────────────────────────────────────────
            yield return Empunha("Helheim_EspadaDeHel");
            Character alvo = Alvo(frente);
            yield return T.Espera(0.5f);

            Corrupcao.Corrupcao.Define(Eu, 0f);
            float sem = Golpe(alvo, 200f);
            yield return null;
            // Health is refilled so that the second hit meets the same full-health target as the
            // first.
            alvo.SetHealth(alvo.GetMaxHealth());
            Corrupcao.Corrupcao.Define(Eu, 100f);
            float com = Golpe(alvo, 200f);
            yield return null;
            T.Nota($"Pacto: golpe com Corrupcao 0 tirou {sem:0.0}; com 100, {com:0.0} (x{com / Mathf.Max(0.01f, sem):0.00})");
            // The && stops at sem > 0, so com / sem is never divided by zero. Worked example: with
            // PactoMaximo 0.5 and sem 100, com must fall between 135 and 165 (ratio 1.35 to 1.65).
            T.Ok(sem > 0f && com / sem > 1f + Cfg.PactoMaximo.Value * 0.7f
                && com / sem < 1f + Cfg.PactoMaximo.Value * 1.3f,
                $"Pacto: +{Cfg.PactoMaximo.Value:P0} de dano com a Corrupcao cheia");

            // Corrupcao is set back to 0 so that the later parts start without it.
            Corrupcao.Corrupcao.Define(Eu, 0f);
            Some(alvo);

            // ── Sobrecarga ───────────────────────────────────────────────
            yield return Empunha("Helheim_EspadaDeBrasaNegra");
            alvo = Alvo(frente);
            Character direita = Alvo(frente + eu.right * 2.2f);
            Character esquerda = Alvo(frente - eu.right * 2.2f);
            yield return T.Espera(0.8f);

            // The charge is reset so that the count below starts from zero.
            Itens.Tracos.Carga = 0;
            // At least one hit is dealt even when the setting is 0 or negative. With
            // SobrecargaGolpes 3, three hits are dealt and the HUD is expected to read "3/3".
            int golpes = Mathf.Max(1, Cfg.SobrecargaGolpes.Value);
            // Health is restored after each hit so that alvo reaches the discharge alive.
            for (int i = 0; i < golpes; i++) { Golpe(alvo, 50f); alvo.SetHealth(alvo.GetMaxHealth()); yield return null; }
            yield return T.Espera(0.5f);

            StatusEffect se = Eu.GetSEMan().GetStatusEffect(Itens.SE_Sobrecarga.Hash);
            // After exactly that many hits, the charge must equal the hit count and the icon must
            // show it as a fraction. The discharge is expected only on the following hit.
            T.Ok(Itens.Tracos.Carga == golpes && se != null && se.GetIconText() == $"{golpes}/{golpes}",
                $"Sobrecarga: {golpes} golpes carregam a arma (HUD {se?.GetIconText()})");
            yield return TelaTests.Print("tracos-1-sobrecarga-carregada");

            // The neighbours' health is read before the discharging hit, so any later drop is
            // attributed to the discharge.
            float vidaDireita = direita.GetHealth(), vidaEsquerda = esquerda.GetHealth();
            // Descargas is a running total, so the check expects exactly one more than this saved
            // value.
            int descargas = Itens.Tracos.Descargas;
            Golpe(alvo, 200f); // o que encher descarrega
            yield return T.Espera(0.3f);
            T.Nota($"Sobrecarga: vizinhos {vidaDireita:0} -> {direita.GetHealth():0} e {vidaEsquerda:0} -> {esquerda.GetHealth():0}");
            T.Ok(Itens.Tracos.Descargas == descargas + 1 && Itens.Tracos.Carga == 0,
                "Sobrecarga: o golpe seguinte descarrega e zera a carga");
            T.Ok(direita.GetHealth() < vidaDireita && esquerda.GetHealth() < vidaEsquerda,
                "Sobrecarga: a descarga queima os inimigos em volta");
            yield return TelaTests.Print("tracos-2-descarga");

            Some(alvo); Some(direita); Some(esquerda);
            // With the targets removed and the sword unequipped, the charge status effect must be
            // gone within 0.5 seconds.
            Eu.UnequipAllItems();
            yield return T.Espera(0.5f);
            T.Ok(!Eu.GetSEMan().HaveStatusEffect(Itens.SE_Sobrecarga.Hash),
                "Sobrecarga: o contador some sem a arma na mao");

            // ── Infestação ───────────────────────────────────────────────
            yield return Empunha("Helheim_EspadaDaNinhada");
            alvo = Alvo(frente);
            direita = Alvo(frente + eu.right * 2.5f);
            yield return T.Espera(0.8f);

            Golpe(alvo, 300f);
            yield return T.Espera(0.4f);
            T.Ok(alvo.GetSEMan().HaveStatusEffect(Itens.SE_Larvas.Hash),
                "Infestacao: o golpe deixa larvas no alvo");
            T.Ok(alvo.GetSEMan().HaveStatusEffect(Itens.SE_ChamaNegra.Hash),
                "Infestacao: a Chama Negra continua junto");
            // This reading is taken after the hit's own damage has landed, so a lower value 2.5
            // seconds later comes from damage over time.
            float vidaAlvo = alvo.GetHealth();
            yield return T.Espera(2.5f);
            T.Ok(alvo.GetHealth() < vidaAlvo, $"Infestacao: as larvas (e a chama) corroem o alvo ({vidaAlvo:0} -> {alvo.GetHealth():0})");
            yield return TelaTests.Print("tracos-3-larvas");

            // Pulos is a running count kept by the death patch. It is saved before the kill so
            // that any increase shows a jump happened.
            int pulos = Itens.Character_OnDeath_LarvasPatch.Pulos;
            Golpe(alvo, 1000000f); // o morto larga as larvas
            // Waits up to 3 seconds for the larvae status effect to appear on the neighbour, then
            // asserts both conditions together.
            yield return T.EsperaAte(
                () => direita != null && direita.GetSEMan().HaveStatusEffect(Itens.SE_Larvas.Hash), 3f,
                "larvas pulam no vizinho");
            T.Ok(Itens.Character_OnDeath_LarvasPatch.Pulos > pulos
                && direita != null && direita.GetSEMan().HaveStatusEffect(Itens.SE_Larvas.Hash),
                "Infestacao: o alvo morre infestado e as larvas pulam no vizinho");

            Some(alvo); Some(direita);
            Eu.UnequipAllItems();

            Eu.SetGodMode(false);
        }
    }
}
