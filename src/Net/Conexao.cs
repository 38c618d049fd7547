/*
 * Exchanges the mod version over a custom RPC that is registered on every new peer. A client sends
 * its version on connect, and the server stores it per ZRpc and answers with its own. The client
 * then sets Estado.ServidorTemHelheim from an exact string match. When the game handles peer info,
 * the prefix asks Permite and refuses a peer whose version was never recorded or differs, so the
 * version message must be recorded before that step.
 */
using HarmonyLib;
using CysaNia.Mundo;
using System.Collections.Generic;

namespace CysaNia.Net
{
    // A versao do mod trocada na ligacao: o servidor recusa quem entra sem
    // o mod ou com outra versao, e o cliente so liga o anel se o servidor
    // tiver a mesma.
    internal static class Conexao
    {
        private const string RpcVersao = "CysaNia_Version";

        /// <summary>
        /// Holds the last version heard on each connection. It is written on both sides, but only
        /// the server reads it, through Permite.
        /// </summary>
        private static readonly Dictionary<ZRpc, string> Recebida = new Dictionary<ZRpc, string>();

        internal static void AoConectar(ZNetPeer peer)
        {
            if (peer?.m_rpc == null)
                return;

            peer.m_rpc.Register<string>(RpcVersao, AoReceberVersao);

            // Only the client speaks first; the server sends its version as a reply from
            // AoReceberVersao.
            if (ZNet.instance != null && !ZNet.instance.IsServer())
                peer.m_rpc.Invoke(RpcVersao, Plugin.PluginVersion);
        }

        private static void AoReceberVersao(ZRpc rpc, string versao)
        {
            Recebida[rpc] = versao;

            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // O server tambem devolve a dele, para o cliente
                // saber cedo.
                rpc.Invoke(RpcVersao, Plugin.PluginVersion);
                // The server returns here and never touches the flag, which only tells a client
                // about its remote server.
                return;
            }

            Estado.ServidorTemHelheim = versao == Plugin.PluginVersion;
            if (Estado.ServidorTemHelheim)
                Plugin.Log.LogInfo($"[Rede] servidor com Helheim {versao}: anel ligado.");
            else
                Plugin.Log.LogWarning($"[Rede] servidor tem Helheim {versao}, voce tem {Plugin.PluginVersion}: anel desligado.");
        }

        internal static bool Permite(ZRpc rpc, out string motivo)
        {
            motivo = null;
            // Any of these lets the peer in without checking: the check is off, the mod is
            // inactive, there is no ZNet, or this side is a client.
            if (!Cfg.VersionCheck.Value || !Cfg.Ativo.Value || ZNet.instance == null || !ZNet.instance.IsServer())
                return true;

            if (!Recebida.TryGetValue(rpc, out string versao))
            {
                motivo = "cliente sem o mod LorviRo";
                return false;
            }
            if (versao != Plugin.PluginVersion)
            {
                motivo = $"versao do LorviRo diferente (cliente {versao}, servidor {Plugin.PluginVersion})";
                return false;
            }
            return true;
        }

        internal static void Esquecer(ZNetPeer peer)
        {
            if (peer?.m_rpc != null)
                Recebida.Remove(peer.m_rpc);
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static class ZNet_OnNewConnection_HelheimPatch
    {
        private static void Postfix(ZNetPeer peer) => Conexao.AoConectar(peer);
    }

    // Quem nao passa na checagem recebe o erro de versao e nao entra.
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal static class ZNet_RPC_PeerInfo_HelheimPatch
    {
        private static bool Prefix(ZRpc rpc)
        {
            if (Conexao.Permite(rpc, out string motivo))
                return true;
            Plugin.Log.LogWarning($"[Versao] conexao recusada: {motivo}.");
            // Returning false skips the game's own peer-info handling, so the peer is not admitted
            // once the error has been sent.
            rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
            return false;
        }
    }

    [HarmonyPatch(typeof(ZNet), "Disconnect")]
    internal static class ZNet_Disconnect_HelheimPatch
    {
        /// <summary>
        /// Runs before the game's Disconnect, so the entry is keyed by peer.m_rpc before the
        /// original handles the peer.
        /// </summary>
        private static void Prefix(ZNetPeer peer) => Conexao.Esquecer(peer);
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class ZNet_OnDestroy_HelheimPatch
    {
        /// <summary>
        /// Clears the flag, so a later session starts false until a matching server answers.
        /// </summary>
        private static void Prefix() => Estado.ServidorTemHelheim = false;
    }
}
