/*
 * Replaces stepping into a portal with picking a destination on the large map. A Harmony prefix on
 * TeleportWorld.Teleport checks the game's rules and then calls Abrir, which records the portal
 * near the player as the origin, refreshes the pins and opens the large map with Escolhendo set.
 * While Escolhendo is true, a left click on the map goes to Escolher, which takes the pin nearest
 * the pointer, matches it to a live portal ZDO and teleports the player in front of it. Pins live
 * in the static marcas dictionary keyed by portal ZDOID and are resynced with the portal list at
 * most once per second.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PortalUniversal
{
    [BepInPlugin("renrivo.PortalUniversal", "Portal Universal", "1.0.4")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Setting toggle; when false, Update removes every pin and the portal prefix lets the game
        /// teleport as usual.
        /// </summary>
        public static ConfigEntry<bool> Ligado;
        /// <summary>
        /// Set by Abrir and cleared after a successful jump or when the map leaves Large mode; the
        /// click patches read it.
        /// </summary>
        public static bool Escolhendo;
        /// <summary>
        /// ZDOID of the closest portal within 8 units of the player on entry, or ZDOID.None;
        /// Escolher refuses it as a destination.
        /// </summary>
        public static ZDOID Origem;
        public static float Saida = 2f;
        /// <summary>
        /// Time.time until which the portal prefix swallows entries, set 2 seconds after a jump so
        /// landing beside the destination portal does not reopen the map.
        /// </summary>
        public static float Liberar;
        /// <summary>
        /// Time.time until which map double clicks are swallowed, set 0.5 seconds after a jump.
        /// </summary>
        public static float IgnorarDuplo;

        /// <summary>
        /// One pin per portal ZDOID; only Sincronizar and Apagar take these pins off the map.
        /// </summary>
        private static readonly Dictionary<ZDOID, Minimap.PinData> marcas = new Dictionary<ZDOID, Minimap.PinData>();
        private static float proxima;
        /// <summary>
        /// Ensures only the first exception from Sincronizar is logged.
        /// </summary>
        private static bool avisou;
        /// <summary>
        /// Reflection handles for Minimap members; any may stay null if the lookup fails, and every
        /// use checks for that first.
        /// </summary>
        private static MethodInfo centro;
        private static MethodInfo pontoTela;
        private static MethodInfo pinoPerto;
        private static PropertyInfo raioProp;

        private void Awake()
        {
            Ligado = Config.Bind("Geral", "Ligado", true,
                "Entrar no portal abre o mapa para escolher o destino. Não muda o nome. Só no seu jogo.");
            centro = typeof(Minimap).GetMethod("CenterMap", BindingFlags.Instance | BindingFlags.NonPublic);
            pontoTela = typeof(Minimap).GetMethod("ScreenToWorldPoint", BindingFlags.Instance | BindingFlags.NonPublic);
            pinoPerto = typeof(Minimap).GetMethod("GetClosestPin", BindingFlags.Instance | BindingFlags.NonPublic);
            raioProp = typeof(Minimap).GetProperty("PinInteractRadius", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            new Harmony("renrivo.PortalUniversal").PatchAll();
            Logger.LogInfo("Portal Universal 1.0.4");
        }

        private void Update()
        {
            // Turning the setting off clears the pins and any selection on the next frame.
            if (Ligado == null || !Ligado.Value) { Apagar(); Escolhendo = false; return; }
            if (ZDOMan.instance == null || Minimap.instance == null) return;
            // Throttle: with proxima at 10.0, frames before that time skip, and the sync at 10.0
            // moves proxima to 11.0.
            if (Time.time < proxima) return;
            proxima = Time.time + 1f;
            Sincronizar();
        }

        // Entrou no portal
        public static void Abrir(TeleportWorld portal, Player jogador)
        {
            // Exit distance comes from the entered portal; for example 0.3 is below 0.5 and
            // becomes 2.
            Saida = portal != null ? portal.m_exitDistance : 2f;
            if (Saida < 0.5f) Saida = 2f;
            Origem = PortalPerto(jogador.transform.position);
            // Syncing first makes the count below match the current portal list.
            Sincronizar();
            // Counts pins other than the origin; if no portal was within 8 units, Origem is None
            // and every pin counts.
            int outros = 0;
            foreach (ZDOID id in marcas.Keys)
                if (!id.Equals(Origem)) outros++;
            if (outros == 0) { Avisar(jogador, "Não tem outro portal."); return; }
            Escolhendo = true;
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            // Centering is skipped when CenterMap was not found.
            if (centro != null) centro.Invoke(Minimap.instance, new object[] { jogador.transform.position });
            Avisar(jogador, "Selecione o portal no mapa.");
        }

        /// <summary>
        /// Returns true after showing a message when a global key forbids portals, when
        /// NoBossPortals is set and a boss event or boss timer is active, or when IsTeleportable
        /// fails; the portal's m_allowAllItems is passed as its flag.
        /// </summary>
        public static bool Bloqueado(TeleportWorld portal, Player jogador)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals))
            {
                Avisar(jogador, "$msg_blocked");
                return true;
            }
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBossPortals))
            {
                bool chefe = false;
                if (RandEventSystem.instance != null)
                {
                    string evento = RandEventSystem.instance.GetBossEvent();
                    // A null or empty event name means no boss event.
                    chefe = evento != null && evento.Length > 0;
                }
                if (!chefe)
                {
                    float prazo;
                    // An activeBosses key only counts when its value is above zero.
                    chefe = ZoneSystem.instance.GetGlobalKey(GlobalKeys.activeBosses, out prazo) && prazo > 0f;
                }
                if (chefe) { Avisar(jogador, "$msg_blockedbyboss"); return true; }
            }
            bool liberado = portal != null && portal.m_allowAllItems;
            if (!jogador.IsTeleportable(liberado)) { Avisar(jogador, "$msg_noteleport"); return true; }
            return false;
        }

        // Clicou na marca do destino
        public static void Escolher()
        {
            Player jogador = Player.m_localPlayer;
            Minimap mapa = Minimap.instance;
            if (jogador == null || mapa == null || pontoTela == null || pinoPerto == null || ZDOMan.instance == null) return;

            Vector3 mundo = (Vector3)pontoTela.Invoke(mapa, new object[] { ZInput.pointerPosition });

            // Click radius is the map's pin interact radius, 30 when the property is missing, and
            // never below 8; a radius of 5 becomes 8.
            float raio = 30f;
            if (raioProp != null) raio = (float)raioProp.GetValue(mapa, null);
            if (raio < 8f) raio = 8f;

            // MarcaPerto returns ZDOID.None when no pin lies within the radius.
            ZDOID escolhido = MarcaPerto(mundo, raio);
            if (escolhido.Equals(ZDOID.None)) { Avisar(jogador, "Clique na marca do portal."); return; }

            // Portal de verdade com o mesmo ID
            List<ZDO> lista = ZDOMan.instance.GetPortalList();
            // The pin is checked against the live portal list, because a pin can outlive its
            // portal until the next sync.
            ZDO destino = null;
            if (lista != null)
            {
                for (int i = 0; i < lista.Count; i++)
                    if (lista[i] != null && lista[i].m_uid.Equals(escolhido)) { destino = lista[i]; break; }
            }
            // Resyncing here removes the stale pin at once.
            if (destino == null) { Avisar(jogador, "Esse portal sumiu."); Sincronizar(); return; }
            if (escolhido.Equals(Origem)) { Avisar(jogador, "Você já está neste portal."); return; }
            // Also rejects any portal within 4 units of the player, which covers the case where
            // Origem is None.
            if (Vector3.Distance(destino.GetPosition(), jogador.transform.position) < 4f)
            {
                Avisar(jogador, "Você já está neste portal.");
                return;
            }

            Quaternion rot = destino.GetRotation();
            // Landing point is Saida units along the portal's forward axis plus one up; with Saida
            // 2 and a portal at (100,0,50) facing +z it is (100,1,52).
            Vector3 pos = destino.GetPosition() + rot * Vector3.forward * Saida + Vector3.up;

            // If TeleportTo returns false the map stays open and selection continues.
            if (!jogador.TeleportTo(pos, rot, true)) return;

            if (Game.instance != null) Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed, 1f, false);

            Escolhendo = false;
            IgnorarDuplo = Time.time + 0.5f;
            Liberar = Time.time + 2f;
            // Switching to Small also runs AoFechar, which clears Escolhendo as well.
            mapa.SetMapMode(Minimap.MapMode.Small);
        }

        // ---- marcas ----

        private static void Sincronizar()
        {
            // The whole rebuild runs inside try so a failure logs one warning and does not recur
            // every second in the log.
            try
            {
                if (Minimap.instance == null || ZDOMan.instance == null) return;
                List<ZDO> lista = ZDOMan.instance.GetPortalList();

                // Collects portals by ZDOID, skipping null entries and None ids; when an id
                // repeats, the first entry wins.
                var vistos = new Dictionary<ZDOID, ZDO>();
                if (lista != null)
                {
                    for (int i = 0; i < lista.Count; i++)
                    {
                        ZDO z = lista[i];
                        if (z == null || z.m_uid.Equals(ZDOID.None)) continue;
                        if (!vistos.ContainsKey(z.m_uid)) vistos.Add(z.m_uid, z);
                    }
                }

                // gastou, fechou ou saiu da área: some
                List<ZDOID> sumidos = new List<ZDOID>();
                // Gone ids are gathered first because removing from marcas while enumerating it
                // would throw.
                foreach (KeyValuePair<ZDOID, Minimap.PinData> par in marcas)
                    if (!vistos.ContainsKey(par.Key)) sumidos.Add(par.Key);
                for (int i = 0; i < sumidos.Count; i++)
                {
                    Minimap.PinData marca;
                    if (marcas.TryGetValue(sumidos[i], out marca) && marca != null) Minimap.instance.RemovePin(marca);
                    marcas.Remove(sumidos[i]);
                }

                // cada portal: atualiza a marca ou cria uma nova
                foreach (KeyValuePair<ZDOID, ZDO> par in vistos)
                {
                    string nome = Nome(par.Value);
                    Vector3 pos = par.Value.GetPosition();
                    Minimap.PinData marca;
                    // A pin is reused only while the minimap still holds it; otherwise a new pin
                    // is added and replaces the dictionary entry.
                    if (marcas.TryGetValue(par.Key, out marca) && marca != null && Minimap.instance.m_pins.Contains(marca))
                    {
                        marca.m_pos = pos;
                        marca.m_name = nome;
                        marca.m_doubleSize = true;
                    }
                    else
                    {
                        marca = Minimap.instance.AddPin(pos, Minimap.PinType.Icon3, nome, false, false, 0L, Splatform.PlatformUserID.None);
                        // A null pin leaves no entry, so the next sync tries again.
                        if (marca == null) continue;
                        marca.m_doubleSize = true;
                        marcas[par.Key] = marca;
                    }
                }

                // Setting this private flag makes the minimap redraw pins after positions or names
                // were edited in place.
                FieldInfo atualizar = typeof(Minimap).GetField("m_pinUpdateRequired", BindingFlags.Instance | BindingFlags.NonPublic);
                if (atualizar != null) atualizar.SetValue(Minimap.instance, true);
            }
            catch (Exception e)
            {
                if (!avisou) { avisou = true; Debug.LogWarning("Portal Universal: " + e.Message); }
            }
        }

        private static void Apagar()
        {
            if (marcas.Count == 0) return;
            if (Minimap.instance != null)
                foreach (KeyValuePair<ZDOID, Minimap.PinData> par in marcas)
                    if (par.Value != null) Minimap.instance.RemovePin(par.Value);
            // The dictionary is cleared even when there is no minimap to remove pins from.
            marcas.Clear();
        }

        /// <summary>
        /// Uses x/z distance only and a strict less-than, so a pin exactly at the radius is missed
        /// and, among equal distances, the first found wins.
        /// </summary>
        private static ZDOID MarcaPerto(Vector3 mundo, float raio)
        {
            ZDOID melhor = ZDOID.None;
            float menor = raio;
            foreach (KeyValuePair<ZDOID, Minimap.PinData> par in marcas)
            {
                if (par.Value == null) continue;
                float dx = par.Value.m_pos.x - mundo.x;
                float dz = par.Value.m_pos.z - mundo.z;
                float distancia = Mathf.Sqrt(dx * dx + dz * dz);
                if (distancia < menor) { menor = distancia; melhor = par.Key; }
            }
            return melhor;
        }

        /// <summary>
        /// Uses full 3D distance with an 8 unit limit, returning ZDOID.None if nothing is closer.
        /// </summary>
        private static ZDOID PortalPerto(Vector3 pos)
        {
            ZDOID melhor = ZDOID.None;
            float menor = 8f;
            if (ZDOMan.instance == null) return melhor;
            List<ZDO> lista = ZDOMan.instance.GetPortalList();
            if (lista == null) return melhor;
            for (int i = 0; i < lista.Count; i++)
            {
                ZDO z = lista[i];
                if (z == null) continue;
                float d = Vector3.Distance(z.GetPosition(), pos);
                if (d < menor) { menor = d; melhor = z.m_uid; }
            }
            return melhor;
        }

        /// <summary>
        /// The portal's tag, trimmed, or "Portal" when it is null or blank.
        /// </summary>
        private static string Nome(ZDO zdo)
        {
            string s = zdo.GetString(ZDOVars.s_tag, "");
            if (s == null) return "Portal";
            s = s.Trim();
            if (s.Length == 0) return "Portal";
            return s;
        }

        private static void Avisar(Player jogador, string texto)
        {
            if (jogador != null) jogador.Message(MessageHud.MessageType.Center, texto, 0, null);
        }
    }

    // Entrar no portal: abre o mapa em vez de teleportar
    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    public static class AoEntrar
    {
        /// <summary>
        /// Returning true runs the game's Teleport, false skips it; other players, no setting and
        /// no-map games fall through, while the cooldown or an ongoing teleport swallows the entry.
        /// </summary>
        private static bool Prefix(TeleportWorld __instance, Player player)
        {
            if (Plugin.Ligado == null || !Plugin.Ligado.Value) return true;
            if (player == null || Player.m_localPlayer == null || player != Player.m_localPlayer) return true;
            if (Game.m_noMap) return true;
            if (Time.time < Plugin.Liberar || player.IsTeleporting()) return false;
            if (Plugin.Bloqueado(__instance, player)) return false;
            // Without a minimap or ZDO manager the original teleport runs, but only after the
            // blocking checks have passed.
            if (Minimap.instance == null || ZDOMan.instance == null) return true; // sem mapa funciona igual ao jogo normal
            Plugin.Abrir(__instance, player);
            return false;
        }
    }

    // Clique no mapa
    [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
    public static class AoClicar
    {
        /// <summary>
        /// Takes over the map's left click only while a destination is being chosen.
        /// </summary>
        private static bool Prefix()
        {
            if (!Plugin.Escolhendo) return true;
            Plugin.Escolher();
            return false;
        }
    }

    // Duplo clique não faz nada enquanto escolhe ou logo após viajar
    [HarmonyPatch(typeof(Minimap), "OnMapDblClick")]
    public static class AoDuplo
    {
        private static bool Prefix()
        {
            if (Plugin.Escolhendo || Time.time < Plugin.IgnorarDuplo) return false;
            return true;
        }
    }

    /// <summary>
    /// Any switch away from Large mode, including closing the map, cancels the selection.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "SetMapMode")]
    public static class AoFechar
    {
        private static void Postfix(Minimap.MapMode mode)
        {
            if (mode != Minimap.MapMode.Large) Plugin.Escolhendo = false;
        }
    }
}
