/*
 * Draws an in-game window for one road sign with Unity's immediate-mode GUI. While it is open,
 * Harmony patches take the cursor, movement, hotkeys, scroll zoom and Escape away from the game.
 * Show sets the sign and opens the window. OnGUI closes it when the player dies, walks too far
 * away or the sign stops being valid; otherwise it rebuilds the card lists through Refresh at most
 * every 0.4 s. DrawCard turns each card into buttons that call Deliveries, and choosing Send
 * stores the animal in _choosing so DrawDestinations lists its targets under that card. The Open
 * flag is the shared switch read by every patch.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;

namespace BeastRoads
{
    /// <summary>
    /// With no target of its own, this marks the class so the targeted HarmonyPatch attributes on
    /// its methods are applied.
    /// </summary>
    [HarmonyPatch]
    internal static class SignWindow
    {
        /// <summary>
        /// OnGUI closes the window once the player is more than this distance from the sign.
        /// NearRange is the wider radius Refresh searches for animals, so an animal can be listed
        /// while standing farther away than the player may.
        /// </summary>
        const float CloseDistance = 9f;
        const float NearRange = 16f;

        /// <summary>
        /// Read by every patch below, and by Current, to decide whether the game or the window gets
        /// input.
        /// </summary>
        internal static bool Open;
        /// <summary>
        /// The sign being shown. It is null while closed, and Refresh and OnGUI read it only after
        /// OnGUI has checked it.
        /// </summary>
        static RoadSign _sign;
        /// <summary>
        /// Time.time after which OnGUI refreshes again. Setting it to 0 forces a Refresh on the
        /// next GUI pass, which Show and the action buttons do.
        /// </summary>
        static float _nextCheck;
        static Vector2 _scroll;
        /// <summary>
        /// The animal whose destination list is unfolded. It is compared by reference with each
        /// card's Beast.
        /// </summary>
        static Character _choosing;

        /// <summary>
        /// Built lazily by Styles on the first GUI pass, because GUI.skin can only be read inside
        /// OnGUI.
        /// </summary>
        static GUIStyle _bg;
        static GUIStyle _title;
        static GUIStyle _head;
        static GUIStyle _text;
        static GUIStyle _small;
        static GUIStyle _warn;
        static GUIStyle _button;
        static GUIStyle _buttonOff;
        static GUIStyle _close;
        static GUIStyle _panel;

        internal static RoadSign Current => Open ? _sign : null;

        /// <summary>
        /// Resets scroll position and any unfolded Send list, and zeroes _nextCheck so the first
        /// OnGUI fills the lists at once instead of drawing the previous sign's cards.
        /// </summary>
        internal static void Show(RoadSign s)
        {
            _sign = s;
            Open = true;
            _nextCheck = 0;
            _scroll = Vector2.zero;
            _choosing = null;
        }

        /// <summary>
        /// The card lists are left as they are; the next Show forces a Refresh before they are
        /// drawn.
        /// </summary>
        static void Close()
        {
            Open = false;
            _sign = null;
            _choosing = null;
        }

        // The sign has the cursor.
        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture))]
        [HarmonyPostfix]
        static void FreeCursor()
        {
            // As a postfix this runs after the game has set its own cursor state, so it overrides
            // the lock on every update while the window is open.
            if (!Open) return;
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }

        // No moving, attacking, hotkeys or zooming while the player is using the sign.
        [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
        [HarmonyPrefix]
        static bool NoControl(ref bool __result)
        {
            // Returning false skips the original method, and __result = false tells its callers
            // that the player takes no input this frame.
            if (!Open) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// The player's own input handling, for hotkeys, is skipped the same way as the
        /// controller's.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
        [HarmonyPrefix]
        static bool NoHotkeys(ref bool __result)
        {
            if (!Open) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// The game reads zero scroll, so the camera does not zoom while the mouse wheel is used
        /// over the window.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
        [HarmonyPrefix]
        static bool NoZoom(ref float __result)
        {
            if (!Open) return true;
            __result = 0;
            return false;
        }

        /// <summary>
        /// The inner read is patched too, giving the same zero result for callers that bypass the
        /// public method.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.Internal_GetMouseScrollWheel))]
        [HarmonyPrefix]
        static bool NoZoomInner(ref float __result) => NoZoom(ref __result);

        // Escape closes the sign, not the game menu.
        [HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
        [HarmonyPrefix]
        static bool EscCloses()
        {
            // Skipping Menu.Update for this frame keeps the menu from opening on the same Escape
            // press that closes the window.
            if (Open && ZInput.GetKeyDown(KeyCode.Escape, true))
            {
                Close();
                return false;
            }
            return true;
        }

        /// <summary>What to show: where this sign's roads lead, the tamed lox, bears and asksvin near it, and the deliveries.</summary>
        static void Refresh(Player p)
        {
            // Precondition: _sign is not null and is valid. OnGUI checks both before calling.
            RoadSign sign = _sign;
            long here = sign.Id;

            _roads.Clear();
            // One text line per road from this sign, with its length rounded, e.g. 123.6 becomes
            // "124 m". A target sign the player has not visited is shown without its name.
            foreach (KeyValuePair<long, float> r in Signs.RoadsFrom(here))
            {
                bool named = Store.Knows(r.Key);
                _roads.Add("→  " + (named ? Signs.NameOf(r.Key) : "a sign you haven't been to") + "   ·   " + Mathf.RoundToInt(r.Value) + " m");
            }

            _near.Clear();
            // Ids of the animals listed as near, so the known-animals section below skips them.
            var near = new HashSet<long>();
            foreach (Character c in Character.GetAllCharacters())
            {
                // Only characters that Beasts.CanPull accepts are listed, within NearRange of the
                // sign itself rather than of the player.
                if (c == null || !Beasts.CanPull(c)) continue;
                if (Vector3.Distance(c.transform.position, sign.transform.position) > NearRange) continue;

                var card = new Card
                {
                    Beast = c,
                    Prefab = Utils.GetPrefabName(c.gameObject),
                    Title = Beasts.Name(c)
                };
                long at = Deliveries.SignOf(c);
                long id = Beasts.Id(c);
                // An id of 0 is not recorded, so such an animal can also appear in the known list.
                if (id != 0) near.Add(id);
                ZDO z = BK.Zdo(c);
                bool registeredHere = at == here;
                // fromName is empty when there is no ZDO, so the && in the next line stops before
                // z.GetLong is reached with a null z.
                string fromName = z != null ? z.GetString(Beasts.OwnerNameKey, "") : "";
                string where = registeredHere ? "Registered here" : at != 0 ? "Registered at " + Signs.NameOf(at) : "Not registered";
                // "by name" is added only for an animal registered somewhere whose stored owner is
                // not the local player.
                if (at != 0 && fromName.Length > 0 && z.GetLong(Beasts.OwnerKey, 0L) != p.GetPlayerID()) where += " by " + fromName;

                Vagon cart = Hitch.CartOf(c);
                var kind = Beasts.KindOf(c);
                string cartLine = cart != null ? "pulls a cart (load " + Hitch.Load(cart, kind) + ")" : "no cart";
                card.Line = where + "  ·  " + cartLine;

                // Registering here needs the animal to be inside the sign's circle and not already
                // registered here.
                bool inArea = Signs.InArea(sign, c.transform.position);
                card.CanRegister = !registeredHere && inArea;
                // CanSend returns null when sending is allowed, else a reason, which becomes the
                // card's warning.
                card.Why = Deliveries.CanSend(p, sign, c);
                card.CanSend = card.Why == null;
                if (card.Why == null) card.Why = "";
                // Outside the circle, this hint replaces any reason from CanSend, but CanSend was
                // already taken from the original result.
                if (!registeredHere && !inArea) card.Why = "Bring it into the circle in front of the sign to register it here.";
                _near.Add(card);
            }

            _known.Clear();
            // The player's animals that aren't near, each of which may be called here.
            foreach (BeastRec b in Store.Beasts().Values)
            {
                // Animals already listed as near get no second card.
                if (near.Contains(b.Id)) continue;
                string why = Deliveries.CanCall(sign, b);
                // CanCall follows the same rule: null means allowed, otherwise the text is the
                // reason shown.
                _known.Add(new Card { Rec = b, Prefab = b.Prefab, Title = b.Name, Line = "Registered at " + b.SignName, CanCall = why == null, Why = why ?? "" });
            }

            _waiting.Clear();
            // Read once for all parcels. Null means the circle is ready to receive.
            string cannot = Ring.Why;
            foreach (Parcel d in Parcels.At(sign))
            {
                // A parcel can be received only once it has arrived (SecondsLeft at or below 0)
                // and the circle has no problem. Parcels still on the way show no warning.
                float left = d.SecondsLeft;
                _waiting.Add(new Card
                {
                    Parcel = d,
                    Prefab = d.Prefab,
                    Title = d.Name.Length > 0 ? d.Name : "An animal",
                    Line = (d.FromName.Length > 0 ? "From " + d.FromName : "On its way")
                        + (d.Sender.Length > 0 ? ", sent by " + d.Sender : "")
                        + (d.Cart != null ? ", with a cart" : ""),
                    Line2 = left > 0 ? "Arrives in " + Deliveries.Clock(left) : "Arrived",
                    CanReceive = left <= 0 && cannot == null,
                    Why = left > 0 ? "" : cannot ?? ""
                });
            }

            _away.Clear();
            foreach (Parcel d in Parcels.All())
            {
                // Parcels already shown under Deliveries at this sign are left out, matched by
                // reference.
                if (_waiting.Any(w => w.Parcel == d)) continue;
                // Uses the name stored in the parcel when there is one, else asks Signs for the
                // current name.
                string where = d.ToName.Length > 0 ? d.ToName : Signs.NameOf(d.To);
                var card = new Card
                {
                    Prefab = d.Prefab,
                    Title = (d.Name.Length > 0 ? d.Name : "An animal"),
                    Left = d.SecondsLeft
                };
                card.Line = "To " + where + (d.FromName.Length > 0 ? ", from " + d.FromName : "") + (d.Cart != null ? ", with a cart" : "");
                card.Line2 = card.Left > 0 ? "Arrives in " + Deliveries.Clock(card.Left) : "Arrived at " + where + ": receive it there";
                _away.Add(card);
            }

            // The soonest arrivals first.
            _away.Sort((a, b) => a.Left.CompareTo(b.Left));
        }

        // ---- drawing ----------------------------------------------------

        static Texture2D Tex(Color c) { var t = new Texture2D(1, 1); t.SetPixel(0, 0, c); t.Apply(); t.hideFlags = HideFlags.HideAndDontSave; return t; }

        /// <summary>
        /// Rebuilds every style when _bg is missing or its background texture has been lost, and
        /// returns early otherwise.
        /// </summary>
        static void Styles()
        {
            if (_bg != null && _bg.normal.background != null) return;
            _bg = new GUIStyle(GUI.skin.box) { normal = { background = Tex(new Color(0.08f, 0.07f, 0.06f, 0.94f)) } };
            _panel = new GUIStyle(GUI.skin.box) { padding = new RectOffset(8, 8, 6, 6), normal = { background = Tex(new Color(0f, 0f, 0f, 0.35f)) } };
            _title = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, normal = { textColor = new Color(1f, 0.82f, 0.45f) } };
            _head = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold, normal = { textColor = new Color(1f, 0.82f, 0.45f) } };
            _text = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true, normal = { textColor = new Color(0.92f, 0.9f, 0.85f) } };
            _small = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true, normal = { textColor = new Color(0.7f, 0.68f, 0.62f) } };
            // A copy of _small that changes only the text colour.
            _warn = new GUIStyle(_small) { normal = { textColor = new Color(1f, 0.6f, 0.45f) } };
            _button = new GUIStyle(GUI.skin.button) { fontSize = 15, fontStyle = FontStyle.Bold,
                normal = { background = Tex(new Color(0.95f, 0.72f, 0.3f, 0.85f)), textColor = Color.black },
                hover = { background = Tex(new Color(1f, 0.82f, 0.45f, 0.95f)), textColor = Color.black } };
            // Hover matches normal, so disabled buttons do not light up. They can still be
            // clicked, so every caller checks its flag again.
            _buttonOff = new GUIStyle(_button)
            {
                normal = { background = Tex(new Color(0.25f, 0.23f, 0.2f, 0.9f)), textColor = new Color(0.6f, 0.58f, 0.52f) },
                hover = { background = Tex(new Color(0.25f, 0.23f, 0.2f, 0.9f)), textColor = new Color(0.6f, 0.58f, 0.52f) }
            };
            _close = new GUIStyle(GUI.skin.button) { fontSize = 15, normal = { background = Tex(new Color(0, 0, 0, 0.5f)), textColor = new Color(0.85f, 0.83f, 0.78f) } };
        }

        /// <summary>
        /// Window size in a virtual 1080-pixel-high screen; OnGUI scales it to the real height.
        /// </summary>
        const float W = 640, H = 620;

        internal static void OnGUI()
        {
            if (!Open) return;
            Player p = Player.m_localPlayer;
            // Any of these ends the window, and the input patches release the game at once because
            // Open is false.
            if (p == null || p.IsDead() || _sign == null || !_sign.Valid || Vector3.Distance(p.transform.position, _sign.transform.position) > CloseDistance)
            {
                Close();
                return;
            }

            // The circle the animals stop inside, so you can see where the hitch is.
            Ring.Show(_sign.AreaCenter, Signs.AreaRadius);

            if (Time.time >= _nextCheck)
            {
                // Limits Refresh, which walks all characters and parcels, to once every 0.4 s
                // instead of every GUI event.
                _nextCheck = Time.time + 0.4f;
                Refresh(p);
            }

            Styles();
            // Scales the layout to the screen height. On 2560x1440 the scale is 1.333, the virtual
            // screen is 1920x1080, and the 640x620 box sits at (640, 230).
            float scale = Screen.height / 1080f;
            // The previous matrix is restored at the end, so other GUI code is not scaled.
            Matrix4x4 old = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1));
            float w = Screen.width / scale, h = Screen.height / scale;
            Rect r = new Rect((w - W) / 2, (h - H) / 2, W, H);
            GUI.Box(r, GUIContent.none, _bg);
            GUI.Box(r, GUIContent.none, _bg);

            RoadSign sign = _sign;
            GUILayout.BeginArea(new Rect(r.x + 20, r.y + 14, W - 40, H - 28));
            GUILayout.BeginHorizontal();
            GUILayout.Label(sign.Name, _title);
            GUILayout.FlexibleSpace();
            // Closes the window first, then asks the game's text input for a name of up to 30
            // characters.
            if (GUILayout.Button("Rename", _close, GUILayout.Width(80))) { Close(); Rename(sign); }
            GUILayout.Space(6);
            if (GUILayout.Button("X", _close, GUILayout.Width(32))) Close();
            GUILayout.EndHorizontal();
            if (!sign.Named) GUILayout.Label("This sign has no name yet. Give it one so you know where you send your animals.", _warn);

            GUILayout.Space(6);
            GUILayout.BeginVertical(_panel);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Roads", _head);
            GUILayout.FlexibleSpace();
            // One button slot: it stops a recording that started at this sign, or starts a new
            // one.
            if (Roads.RecordingFrom(sign.Id))
            {
                if (GUILayout.Button("Stop recording", _button, GUILayout.Width(170), GUILayout.Height(28))) Roads.Cancel("Road recording stopped.");
            }
            else if (GUILayout.Button("Register new road", _button, GUILayout.Width(170), GUILayout.Height(28)))
            {
                // The window closes before recording starts, so the player gets control back to
                // ride the road.
                Close();
                Roads.Start(p, sign);
            }
            GUILayout.EndHorizontal();
            if (_roads.Count == 0) GUILayout.Label("No roads yet. Press \"Register new road\", then ride an animal that pulls a cart along a stone road to another road sign.", _small);
            for (int i = 0; i < _roads.Count; i++) GUILayout.Label(_roads[i], _text);
            GUILayout.EndVertical();

            GUILayout.Space(8);
            // The scroll position persists across frames in _scroll and is reset by Show.
            _scroll = GUILayout.BeginScrollView(_scroll);
            GUILayout.Label("Animals here", _head);
            if (_near.Count == 0) GUILayout.Label("No tamed lox, bear or asksvin near this sign.", _small);
            for (int i = 0; i < _near.Count; i++) DrawCard(p, sign, _near[i]);

            // Only "Animals here" shows a placeholder when empty; the other sections are drawn
            // only when they have cards.
            if (_known.Count > 0)
            {
                GUILayout.Space(6);
                GUILayout.Label("Your animals at other signs", _head);
                for (int i = 0; i < _known.Count; i++) DrawCard(p, sign, _known[i]);
            }

            if (_away.Count > 0)
            {
                GUILayout.Space(6);
                GUILayout.Label("On the way to other signs", _head);
                for (int i = 0; i < _away.Count; i++) DrawCard(p, sign, _away[i]);
            }

            if (_waiting.Count > 0)
            {
                GUILayout.Space(6);
                GUILayout.Label("Deliveries", _head);
                GUILayout.Label("They arrive in the circle in front of the sign: it must be clear and have a stone road in it.", _small);
                for (int i = 0; i < _waiting.Count; i++) DrawCard(p, sign, _waiting[i]);
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            GUI.matrix = old;
        }

        static void DrawCard(Player p, RoadSign sign, Card k)
        {
            // Each card is an icon, a text column and a button column side by side.
            GUILayout.BeginHorizontal(_panel, GUILayout.MinHeight(76));
            Rect ir = GUILayoutUtility.GetRect(60, 60, GUILayout.Width(60), GUILayout.Height(60));
            DrawSprite(ir, Beasts.Icon(k.Prefab));
            GUILayout.Space(8);
            GUILayout.BeginVertical(GUILayout.Width(362));
            GUILayout.Label(k.Title, _text);
            GUILayout.Label(k.Line, _small);
            if (!string.IsNullOrEmpty(k.Line2)) GUILayout.Label(k.Line2, _small);
            if (!string.IsNullOrEmpty(k.Why)) GUILayout.Label(k.Why, _warn);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            GUILayout.BeginVertical(GUILayout.Width(150));
            // Which buttons appear depends on which of Beast, Parcel and Rec is set, checked in
            // that order; a card with none gets no button.
            if (k.Beast != null)
            {
                if (GUILayout.Button("Register", k.CanRegister ? _button : _buttonOff, GUILayout.Height(28)))
                {
                    // The flag is checked again because disabled buttons still register clicks.
                    // Zeroing _nextCheck makes the next pass show the new state.
                    if (k.CanRegister && k.Beast != null) { Deliveries.Register(p, sign, k.Beast); _nextCheck = 0; }
                }
                // The button reads Cancel while this card's list is open. If CanSend turns false
                // on a later Refresh, the list folds away even though _choosing still holds the
                // animal.
                bool choosing = _choosing == k.Beast && k.CanSend;
                if (GUILayout.Button(choosing ? "Cancel" : "Send", k.CanSend ? _button : _buttonOff, GUILayout.Height(28)))
                {
                    if (k.CanSend && k.Beast != null) _choosing = choosing ? null : k.Beast;
                }
            }
            else if (k.Parcel != null)
            {
                if (GUILayout.Button("Receive delivery", k.CanReceive ? _button : _buttonOff, GUILayout.Height(28)))
                    if (k.CanReceive) { Deliveries.Receive(p, sign, k.Parcel); _nextCheck = 0; }
            }
            else if (k.Rec != null)
            {
                if (GUILayout.Button("Call here", k.CanCall ? _button : _buttonOff, GUILayout.Height(28)))
                    if (k.CanCall) { Deliveries.Call(p, sign, k.Rec); _nextCheck = 0; }
            }
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            // The destination list is drawn directly under the card it belongs to.
            if (k.Beast != null && _choosing == k.Beast && k.CanSend) DrawDestinations(p, sign, k);
            GUILayout.Space(4);
        }

        /// <summary>The other signs this animal can be sent to: those with a road from here first, then by name.</summary>
        static void DrawDestinations(Player p, RoadSign sign, Card k)
        {
            Dictionary<long, long> via;
            // Gives the road distance to each reachable sign and fills via, which ViaText uses to
            // name the stops on the way.
            Dictionary<long, float> roads = Deliveries.Destinations(sign.Id, out via);
            var rows = Store.Signs().Values.Where(s => s.Id != sign.Id).ToList();
            // Signs reachable by road come first, then all signs sorted by name, ignoring case.
            rows.Sort((a, b) =>
            {
                bool ra = roads.ContainsKey(a.Id), rb = roads.ContainsKey(b.Id);
                if (ra != rb) return ra ? -1 : 1;
                return string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase);
            });

            GUILayout.BeginVertical(_panel);
            GUILayout.Label("Send " + k.Title + " to:", _text);
            if (rows.Count == 0) GUILayout.Label("You don't know any other road sign yet.", _small);
            for (int i = 0; i < rows.Count; i++)
            {
                SignInfo d = rows[i];
                float len;
                bool road = roads.TryGetValue(d.Id, out len);
                GUILayout.BeginHorizontal();
                // Signs with no road are drawn dimmed, and clicking them does nothing.
                if (GUILayout.Button(d.Name, road ? _button : _buttonOff, GUILayout.Width(260), GUILayout.Height(28)))
                {
                    if (road)
                    {
                        Character c = k.Beast;
                        Vagon cart = Hitch.CartOf(c);
                        // The cart is read before Close, which clears _choosing, and before Send
                        // moves the animal.
                        Close();
                        Deliveries.Send(p, sign, c, cart, d.Id, len);
                        // The loop leaves early, so the open horizontal group is closed here to
                        // keep GUILayout's groups balanced; the vertical group is closed after the
                        // loop.
                        GUILayout.EndHorizontal();
                        break;
                    }
                }
                GUILayout.Space(10);
                GUILayout.Label(road ? Mathf.RoundToInt(len) + " m of road" + ViaText(sign.Id, d.Id, via) : "no road from here yet", road ? _small : _warn);
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();
        }

        /// <summary>"via A and B", the signs the animal walks through on the way.</summary>
        static string ViaText(long from, long to, Dictionary<long, long> prev)
        {
            // Names at most two stops. With four stops the text is " (via A, B and 2 more)", and
            // with none it is empty.
            List<long> stops = Deliveries.Via(from, to, prev);
            if (stops.Count == 0) return "";
            var names = new List<string>();
            for (int i = 0; i < stops.Count && i < 2; i++) names.Add(Signs.NameOf(stops[i]));
            string text = string.Join(", ", names.ToArray());
            if (stops.Count > 2) text += " and " + (stops.Count - 2) + " more";
            return " (via " + text + ")";
        }

        /// <summary>
        /// Draws only the sprite's part of a shared texture by turning its pixel rect into 0–1
        /// coordinates, e.g. x 64 in a 256-wide texture gives 0.25.
        /// </summary>
        static void DrawSprite(Rect r, Sprite s)
        {
            if (s == null || s.texture == null) return;
            Texture2D t = s.texture;
            Rect tr = s.textureRect;
            GUI.DrawTextureWithTexCoords(r, t, new Rect(tr.x / t.width, tr.y / t.height, tr.width / t.width, tr.height / t.height));
        }

        static void Rename(RoadSign s)
        {
            // Does nothing when the sign's object or the game's text input is missing.
            if (s == null || s.Sign == null || TextInput.instance == null) return;
            TextInput.instance.RequestText(s.Sign, "Name of this road sign", 30);
        }

        /// <summary>
        /// Filled by Refresh and kept between refreshes, so each GUI pass only draws.
        /// </summary>
        static readonly List<Card> _near = new List<Card>();
        static readonly List<Card> _known = new List<Card>();
        static readonly List<Card> _away = new List<Card>();
        static readonly List<Card> _waiting = new List<Card>();
        static readonly List<string> _roads = new List<string>();

        /// <summary>
        /// One row in a list. Beast is set for animals near the sign, Rec for the player's animals
        /// elsewhere and Parcel for deliveries here. Cards for parcels elsewhere have none of them
        /// and get no buttons.
        /// </summary>
        sealed class Card
        {
            /// <summary>
            /// Icon key passed to Beasts.Icon.
            /// </summary>
            public string Prefab;
            public string Title;
            public string Line;
            public string Line2;
            /// <summary>
            /// Warning text. It is an empty string rather than null when there is none, and
            /// DrawCard hides it when empty.
            /// </summary>
            public string Why;
            public Character Beast;       // in the world
            public BeastRec Rec;
            public Parcel Parcel;
            public bool CanRegister;
            public bool CanSend;
            public bool CanCall;
            public bool CanReceive;
            /// <summary>
            /// Seconds until arrival. It is set only for parcels going to other signs and used to
            /// sort them, so cards that have already arrived (0 or less) come first.
            /// </summary>
            public float Left;
        }
    }
}
