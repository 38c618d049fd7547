/*
 * Reads a type tag stored as an integer in an object's ZDO, and keeps world-wide Helheim state in
 * ZoneSystem global keys. Marca resolves the tag from a ZDO, from a ZNetView, or from any
 * component through its parent view, and returns Nenhum as soon as a link is null or invalid.
 * Chaves switches the invasion and opening keys on and off. It also stores the temple portal's
 * position and yaw as four keys, each with its value appended, and reads them back through the
 * value-returning GetGlobalKey overload. ApagaTudo removes all six keys.
 */
using HarmonyLib;
using UnityEngine;
using ValheimMMO;
using ValheimMMO.Config;
using ValheimMMO.Merchant;
using ValheimMMO.Quests;

namespace CysaNia.Abertura
{
    // A marca de cada objeto próprio no ZDO: diz o que o objeto é sem
    // depender do prefab.
    internal static class Marca
    {
        internal const string Chave = "helheim_obj";

        /// <summary>
        /// Hashed once. The stable hash gives the same key on every machine, so all peers read the
        /// same ZDO field.
        /// </summary>
        private static readonly int Hash = StringExtensionMethods.GetStableHashCode(Chave);

        internal static TipoObjeto De(ZDO zdo)
        {
            // An untagged ZDO returns GetInt's default of 0, cast to TipoObjeto.
            return zdo != null ? (TipoObjeto)zdo.GetInt(Hash, 0) : TipoObjeto.Nenhum;
        }

        internal static TipoObjeto De(ZNetView nv)
        {
            // IsValid is checked before GetZDO, so a view without a live ZDO counts as untagged.
            return nv != null && nv.IsValid() ? De(nv.GetZDO()) : TipoObjeto.Nenhum;
        }

        internal static TipoObjeto De(Component c)
        {
            // GetComponentInParent also searches ancestors, so a child collider resolves to the
            // view on its root object.
            return c != null ? De(c.GetComponentInParent<ZNetView>()) : TipoObjeto.Nenhum;
        }

        /// <summary>
        /// True for the temple portal, the camp portal and the eight outpost portals of tiers 9 to
        /// 12.
        /// </summary>
        internal static bool EhPortal(TipoObjeto t)
        {
            return t == TipoObjeto.PortalTemplo || t == TipoObjeto.PortalAcampamento
                || t == TipoObjeto.PortalPostoCamp9 || t == TipoObjeto.PortalPosto9
                || t == TipoObjeto.PortalPostoCamp10 || t == TipoObjeto.PortalPosto10
                || t == TipoObjeto.PortalPostoCamp11 || t == TipoObjeto.PortalPosto11
                || t == TipoObjeto.PortalPostoCamp12 || t == TipoObjeto.PortalPosto12;
        }
    }

    // As chaves globais da invasão e da abertura, e a posição gravada do
    // portal do templo.
    internal static class Chaves
    {
        internal const string Invasao = "helheim_invasao";
        internal const string Aberto = "helheim_aberto";
        /// <summary>
        /// Px, Py, Pz and Pr hold the temple portal's x, y, z and yaw in degrees.
        /// </summary>
        private const string Px = "helheim_ptx";
        private const string Py = "helheim_pty";
        private const string Pz = "helheim_ptz";
        private const string Pr = "helheim_ptr";

        internal static bool Tem(string chave) { return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(chave); }
        internal static void Liga(string chave) { if (ZoneSystem.instance != null) { ZoneSystem.instance.SetGlobalKey(chave); } }
        internal static void Desliga(string chave) { if (ZoneSystem.instance != null) { ZoneSystem.instance.RemoveGlobalKey(chave); } }

        internal static bool EstaAberto { get { return Tem(Aberto); } }
        internal static bool EmInvasao { get { return Tem(Invasao); } }

        private static void Grava(string chave, float v)
        {
            if (ZoneSystem.instance != null)
            {
                // Stored as "key value", rounded to two decimals: 12.345 becomes "12.35". The
                // invariant culture keeps the dot, so Le can parse it on any locale.
                ZoneSystem.instance.SetGlobalKey(chave + " " + v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        private static bool Le(string chave, out float v)
        {
            v = 0f;
            return ZoneSystem.instance != null
                && ZoneSystem.instance.GetGlobalKey(chave, out string raw)
                && float.TryParse(raw, System.Globalization.NumberStyles.Float,
                                  System.Globalization.CultureInfo.InvariantCulture, out v);
        }

        internal static void GravaPortalDoTemplo(Vector3 pos, float giro)
        {
            Grava(Px, pos.x); Grava(Py, pos.y); Grava(Pz, pos.z); Grava(Pr, giro);
        }

        internal static bool PortalDoTemplo(out Vector3 pos, out Quaternion rot)
        {
            pos = Vector3.zero; rot = Quaternion.identity;
            // All three coordinates must be present, otherwise there is no stored pose.
            if (!Le(Px, out float x) || !Le(Py, out float y) || !Le(Pz, out float z)) { return false; }
            float r;
            // The yaw is optional. If it is missing, r is 0 and the portal faces the default
            // direction.
            Le(Pr, out r);
            pos = new Vector3(x, y, z);
            rot = Quaternion.Euler(0f, r, 0f);
            return true;
        }

        // Reset para Helheim fechado: abertura, invasão e a posição do
        // portal do templo.
        internal static void ApagaTudo()
        {
            string[] todas = { Invasao, Aberto, Px, Py, Pz, Pr };
            for (int i = 0; i < todas.Length; i++) { Desliga(todas[i]); }
        }
    }
}
