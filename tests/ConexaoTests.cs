/*
 * Tests of the Helheim version handshake between the running server ZNet and a second ZNet acting
 * as client, joined by two connected ZRpc objects. Cliente builds the client, Info builds a
 * PeerInfo payload, and each test sends messages from the client end. Peer uid 777 afterwards
 * means the client was admitted; 0 means it was refused.
 */
using CysaNia.Mundo;
using UnityEngine;
using Xunit;

namespace LorviRo.Tests
{
    public class ConexaoTests
    {
        private static ZNet Cliente()
        {
            var go = new GameObject("cliente");
            // Inactive, so Unity defers Awake and the server's ZNet.instance is left in place.
            go.SetActive(false);
            var net = go.AddComponent<ZNet>();
            net.m_isServer = false;
            return net;
        }

        private static ZPackage Info()
        {
            var pkg = new ZPackage();
            pkg.Write(777L); pkg.Write("Visitante"); pkg.Write(Vector3.zero);
            // Rewinds so the receiver reads the uid, name and position from the start.
            pkg.SetPos(0);
            return pkg;
        }

        // A client with the same version turns the ring on and is let in; on disconnect it is forgotten;
        // the client's ZNet going away turns the flag off.
        [Fact]
        public void Mesma_versao_liga_o_anel_e_entra()
        {
            Jogo.Inicia();
            var servidor = ZNet.instance;
            var cliente = Cliente();
            ZRpc rs = new ZRpc(), rc = new ZRpc();
            ZRpc.Connect(rs, rc);
            var noServidor = new ZNetPeer(rs, false);
            servidor.OnNewConnection(noServidor);
            var antes = ZNet.instance;
            // ZNet.instance points at the client only for its OnNewConnection call and is restored
            // in finally.
            ZNet.instance = cliente;
            try { cliente.OnNewConnection(new ZNetPeer(rc, true)); }
            finally { ZNet.instance = antes; }

            Assert.True(Estado.ServidorTemHelheim);
            rc.Invoke("PeerInfo", Info());
            Assert.Equal(777L, noServidor.m_uid);

            servidor.Disconnect(noServidor);
            // Zeroed so the next check shows whether the reconnected peer is admitted again.
            noServidor.m_uid = 0;
            servidor.OnNewConnection(noServidor);
            rc.Invoke("PeerInfo", Info());
            Assert.Equal(0L, noServidor.m_uid);
            servidor.Disconnect(noServidor);

            cliente.OnDestroy();
            Assert.False(Estado.ServidorTemHelheim);
        }

        // The handshake's refusals: a client that sent no version, or another one, gets the game's version error.
        [Fact]
        public void Sem_versao_ou_outra_versao_recebe_erro_de_versao()
        {
            Jogo.Inicia();
            var servidor = ZNet.instance;
            // null stands for a client that never sends the version message.
            foreach (var versao in new[] { null, "0.13.9" })
            {
                ZRpc rs = new ZRpc(), rc = new ZRpc();
                ZRpc.Connect(rs, rc);
                var peer = new ZNetPeer(rs, false);
                servidor.OnNewConnection(peer);
                // -1 remains if no Error RPC arrives.
                int erro = -1;
                rc.Register<int>("Error", (rpc, e) => erro = e);
                if (versao != null) rc.Invoke("CysaNia_Version", versao);
                rc.Invoke("PeerInfo", Info());
                Assert.Equal((int)ZNet.ConnectionStatus.ErrorVersion, erro);
                Assert.Equal(0L, peer.m_uid);
                servidor.Disconnect(peer);
            }
        }
    }
}
