using System;
using UnityEngine;
using GungeonRounds.Data;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using GungeonRounds.Net;
using Object = UnityEngine.Object;

namespace GungeonRounds.UI
{
    /// <summary>
    /// The lobby drawn over the game's title screen: play against the AI, host or join a posse,
    /// edit your face, pick a colour and set the house rules before the match starts.
    /// </summary>
    public sealed class LobbyScreen : MonoBehaviour
    {
        /// <summary>
        /// Read only by the dev-tools JOIN button. The port matches HOST LOCAL's 27555.
        /// </summary>
        private string _joinText = "127.0.0.1:27555";
        private bool _gungeonMenu;
        private bool _joinHelp;
        /// <summary>Cached measured page heights: the panels hug their content instead of filling the window.</summary>
        private float _saloonH = 560, _rulesH = 560;
        private MainMenuFoyerController _foyer;
        private float _foyerFindAt;
        private bool _hidGungeon;

        /// <summary>True on the game's own title screens: MainMenu and tt_foyer, with no player
        /// spawned and no level loading.</summary>
        public static bool OnTitleScreen
        {
            get
            {
                bool live = GameManager.HasInstance && !GameManager.Instance.IsLoadingLevel;
                if (!live) return false;
                string scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
                bool title = scene == "tt_foyer" || scene == "MainMenu";
                // A spawned primary player means a run is under way, even in these scenes.
                return title && GameManager.Instance.PrimaryPlayer == null;
            }
        }

        /// <summary>The lobby is up: on the title screen, no match running, and the game's own menu not opened.</summary>
        private bool MenuUp => OnTitleScreen && !MatchState.Active && !_gungeonMenu;

        private void Update()
        {
            LauncherLink.Pump();   // the launcher's menus reach the server even before a match exists
            Gfx.CursorTick();
            // Quitting to the menu from a pause menu lands on the title screen with the match state still live:
            // end it here.
            if (OnTitleScreen && MatchState.Active && MatchState.Phase != Phase.Loading && MatchState.Phase != Phase.Idle)
            {
                Plugin.Log.LogInfo("[lobby] match abandoned from the pause menu");
                FighterManager.DespawnAll();
                MatchState.Reset();
                GameManager.PVP_ENABLED = false;
            }
            if (MatchState.Active) FaceMaker.Open = false;             // a match sweeps the pages away
            // Hosting or joining closes the game's own menu page.
            if (NetSession.IsOnline || NetSession.IsConnecting) _gungeonMenu = false;
            // Esc closes the face maker while the lobby is up.
            if (MenuUp && FaceMaker.Open && Input.GetKeyDown(KeyCode.Escape)) FaceMaker.Close();
            // Called every frame: it hides while the lobby is up and restores once when the lobby
            // goes away.
            HideGungeonMenu(MenuUp);
            // This dev shortcut skips the lobby buttons. StartSolo leaves any online lobby itself.
            if (Plugin.DevTools.Value && OnTitleScreen && Input.GetKeyDown(KeyCode.F6) && !MatchState.Active)
                StartSolo();
        }

        /// <summary>Hidden, every button of the vanilla title menu is made invisible so nothing stacks up
        /// behind the lobby. Shown again, only what this screen hid comes back (the continue button
        /// stays to the game) and the menu text is refreshed.</summary>
        private void HideGungeonMenu(bool hide)
        {
            // Keyed off visibility, not transitions: the controller can reset its own state
            // mid-open-sequence, and that has to be re-asserted.
            if (_foyer == null)
            {
                // A lost controller means the scene changed, so nothing of ours is hidden on the
                // next one and there is nothing to restore.
                _hidGungeon = false;
                // The scene search runs at most every half second, on unscaled time so it still
                // runs while time is paused.
                if (!OnTitleScreen || Time.unscaledTime < _foyerFindAt) return;
                _foyerFindAt = Time.unscaledTime + 0.5f;
                _foyer = Object.FindObjectOfType<MainMenuFoyerController>();
                if (_foyer == null) return;
            }
            try
            {
                dfControl[] all = { _foyer.NewGameButton, _foyer.ControlsButton, _foyer.QuitGameButton,
                    _foyer.ContinueGameButton, _foyer.VersionLabel, _foyer.TitleCard };
                if (hide)
                {
                    // Only visible controls are touched, so re-asserting every frame writes
                    // nothing once they are hidden.
                    foreach (dfControl b in all) if (b != null && b.IsVisible) b.IsVisible = false;
                    _hidGungeon = true;
                }
                else if (_hidGungeon)
                {
                    // Cleared first, so the restore runs once per hide and not on every frame
                    // after.
                    _hidGungeon = false;
                    foreach (dfControl b in all) if (b != null && b != _foyer.ContinueGameButton) b.IsVisible = true;
                    _foyer.UpdateMainMenuText();
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[lobby] title menu: " + e.Message); _foyer = null; }
        }

        /// <summary>Starts an offline match against the AI, leaving any online lobby first.</summary>
        private void StartSolo()
        {
            // The lobby is left first so the match starts offline.
            if (NetSession.IsOnline) NetSession.Instance.Leave();
            FaceMaker.Open = false;
            MatchDirector.Instance.StartMatch(MatchState.Settings);
        }

        private void OnGUI()
        {
            if (!OnTitleScreen || MatchState.Active) return;
            // A lower depth draws over other OnGUI layers, so the lobby sits on top.
            GUI.depth = -20;
            float s = Gfx.Scale;
            if (_gungeonMenu)
            {
                // While the game's own menu is open, this button in the top-right corner is the
                // only way back to the lobby.
                var r = new Rect(Screen.width - 330 * s, 0f, 300 * s, 70 * s);
                West.Ropes(new Rect(r.x, 26f * s, r.width, r.height), West.Small, 1f);
                if (West.Button(new Rect(r.x, 26f * s, r.width, r.height), "ENTER THE ROUNDS",
                                Mathf.Round(3 * s), new Color(0.75f, 0.5f, 0.3f), true))
                {
                    _gungeonMenu = false;
                    Sfx.UiMove();
                }
                // The cursor is drawn last so it sits above everything else.
                Gfx.DrawCursor();
                return;
            }
            bool face = FaceMaker.Open;
            GUI.enabled = !face;   // one page at a time
            DrawMenu(s);
            // Re-enabled before the face maker draws, so that page stays interactive.
            GUI.enabled = true;
            if (face) FaceMaker.Draw(s, MyColor());
            Gfx.DrawCursor();
        }

        /// <summary>The colour you're showing: your lobby slot's own if online, the player's pick
        /// otherwise (which is also this lobby's default for you).</summary>
        private static Color MyColor()
        {
            var net = NetSession.Instance;
            if (net != null && NetSession.IsOnline)
            {
                // The resolved colours run parallel to Humans: colors[i] belongs to Humans[i].
                // With no local human in the list, the stored pick is used.
                int[] colors = net.ResolvedColors();
                for (int i = 0; i < net.Humans.Count; i++)
                    if (net.Humans[i].IsLocal) return FighterManager.Palette[colors[i]];
            }
            int v = Plugin.PlayerColor.Value;
            // A stored index outside the palette falls back to colour 0.
            return FighterManager.Palette[FighterManager.ValidColor(v) ? v : 0];
        }

        /// <summary>The colour grid, wrapped onto extra rows when the page is too narrow for one.</summary>
        private static float DrawColors(float cx, float y, float s, NetSession net, float maxW)
        {
            int n = FighterManager.Palette.Length;
            float cell = 40 * s, gap = 10 * s;
            // With 8 colours at s = 1: 8 * 40 + 7 * 10 = 390. A narrower page takes (8 + 1) / 2 =
            // 4 per row.
            int perRow = n * cell + (n - 1) * gap <= maxW ? n : (n + 1) / 2;   // one row, else two
            West.Body(cx, y, "YOUR COLOUR", Mathf.Max(1, Mathf.Round(2 * s)), new Color(0.95f, 0.85f, 0.65f, 0.85f),
                      TextAnchor.UpperCenter);
            y += 30 * s;
            Color mine = MyColor();
            // This is -1 when the shown colour isn't in the palette. Then no cell is marked and
            // the name below is blank.
            int chosen = Array.IndexOf(FighterManager.Palette, mine);
            float rowW = perRow * cell + (perRow - 1) * gap;
            var taken = new Color(0.75f, 0.65f, 0.45f);
            for (int i = 0; i < n; i++)
            {
                int row = i / perRow, col = i % perRow;
                var r = new Rect(cx - rowW / 2f + col * (cell + gap), y + row * (cell + gap), cell, cell);
                // theirs is true when another player already holds colour i. It then has no button
                // and can't be picked.
                bool theirs = net != null && net.ColorTakenByOther(i);
                bool pick = i == chosen;
                bool hover = !theirs && GUI.enabled && r.Contains(Event.current.mousePosition);
                // The cells are painted only on Repaint. The buttons below must still run on every
                // event so clicks register.
                if (Event.current.type == EventType.Repaint)
                {
                    var c = FighterManager.Palette[i];
                    Gfx.Fill(new Rect(r.x - 3 * s, r.y - 3 * s, r.width + 6 * s, r.height + 6 * s),
                             pick ? West.GoldHi : (hover ? West.Cream : new Color(0.18f, 0.1f, 0.06f)));
                    Gfx.Fill(r, theirs ? Color.Lerp(c, new Color(0.15f, 0.12f, 0.1f), 0.7f) : c);
                    if (theirs)   // someone at the table wears it: a cross-off
                    {
                        Gfx.Fill(new Rect(r.x, r.center.y - 2 * s, r.width, 4 * s), new Color(0.10f, 0.06f, 0.04f, 0.9f));
                        Gfx.Fill(new Rect(r.center.x - 7 * s, r.center.y - 1 * s, 14 * s, 11 * s), taken);
                        Gfx.Fill(new Rect(r.center.x - 5 * s, r.center.y - 9 * s, 3 * s, 9 * s), taken);
                        Gfx.Fill(new Rect(r.center.x + 2 * s, r.center.y - 9 * s, 3 * s, 9 * s), taken);
                        Gfx.Fill(new Rect(r.center.x - 5 * s, r.center.y - 11 * s, 10 * s, 3 * s), taken);
                    }
                    else if (pick)
                        Gfx.Fill(new Rect(r.center.x - 5 * s, r.center.y - 5 * s, 10 * s, 10 * s), new Color(1, 1, 1, 0.85f));
                }
                if (theirs) continue;
                // Clicking the colour you already wear does nothing.
                if (GUI.Button(r, GUIContent.none, GUIStyle.none) && !pick)
                {
                    // Online the change goes through the session. Offline it is stored as your
                    // default.
                    if (net != null) net.LocalColorChanged(i);
                    else Plugin.PlayerColor.Value = i;   // the lobby's default for you
                    Sfx.UiMove();
                }
            }
            // Row count rounded up: 8 colours at 4 per row give 2 rows of cell + gap.
            y += (n + perRow - 1) / perRow * (cell + gap);
            West.Text(cx, y, chosen >= 0 ? FighterManager.PaletteNames[chosen] : "", West.Small, mine,
                      TextAnchor.UpperCenter);
            // The bottom of the grid is returned for the caller's layout.
            return y + 30 * s;
        }

        /// <summary>
        /// The select screen: the play controls on the left, the players' posters in the middle and
        /// the house rules on the right. The rules are the host's to set.
        /// </summary>
        private void DrawMenu(float s)
        {
            var net = NetSession.Instance;
            MatchSettings set = MatchState.Settings;
            bool online = NetSession.IsOnline || NetSession.IsConnecting;   // dialing counts: game settings freeze there
            bool host = NetSession.IsHost, client = online && !host;
            float sw = Screen.width, sh = Screen.height;
            float small = West.Big, tiny = West.Small;
            float edge = Mathf.Max(1, Mathf.Round(2 * s));
            Gfx.Fill(new Rect(0, 0, sw, sh), new Color(0.04f, 0.02f, 0.01f, 0.62f));   // dim the title screen behind the boards
            Gfx.Fill(new Rect(0, sh - 90 * s, sw, 90 * s), new Color(0, 0, 0, 0.35f));

            // Title plate
            var plate = new Rect(Mathf.Round(sw / 2f - 430 * s), 46 * s, 860 * s, 132 * s);
            West.Ropes(plate, tiny, 1f);
            West.Board(plate, small, new Color(0.70f, 0.50f, 0.35f), 1f);
            float head = West.Fit("ENTER THE ROUNDS", plate.width - 90 * s, Mathf.Round(10 * s), 3f);
            West.Text(plate.center.x, plate.center.y - West.LineH(head) / 2f - 2 * s, "ENTER THE ROUNDS",
                      head, West.GoldHi, West.Gold, West.GoldLo, TextAnchor.UpperCenter);
            West.PaperLine(plate.center.x, plate.yMax + 10 * s, "A PVPVE SHOWDOWN IN THE GUNGEON", 1f);

            // The pages: the side panels hug their measured content, the middle takes what is left,
            // and the width is capped so a very wide window doesn't spread the boards apart.
            float top = plate.yMax + 78 * s;
            float bot = sh - 120 * s;
            float col = Mathf.Min(sw - 80 * s, 1780 * s);
            float x0 = Mathf.Round((sw - col) / 2f);
            float pw = 440 * s;
            // Both side heights come from the previous frame's measurement (560 before the first),
            // clamped to the space between top and bot.
            var player = new Rect(x0, top, pw, Mathf.Min(bot - top, _saloonH * s));
            var rules = new Rect(x0 + col - pw, top, pw, Mathf.Min(bot - top, _rulesH * s));
            // The middle page takes what is left, with a 40 gap on each side.
            var choices = new Rect(player.xMax + 40 * s, top, rules.x - player.xMax - 80 * s, bot - top);
            // The measured bottom is turned back into unscaled units, so the cached height
            // survives a change of scale. With s = 2, r.y = 300 and a returned bottom of 1300, the
            // height is (1300 - 300) / 2 + 26 = 526, drawn next frame as 1052 pixels.
            _saloonH = (DrawSaloon(player, s, net, online, host, client) - player.y) / s + 26f;
            DrawPosse(choices, s, net, online, set);
            _rulesH = (DrawRules(rules, s, net, set, online, host, client) - rules.y) / s + 22f;

            string status = net != null ? net.Status : "";
            if (!string.IsNullOrEmpty(status))
            {
                // A notice strip along the bottom
                float snackW = Mathf.Min(sw - 200 * s, West.BodyWidth(status, edge) + 60 * s);
                var snack = new Rect(sw / 2f - snackW / 2f, sh - 72 * s, snackW, 44 * s);
                West.Strip(snack, tiny);
                West.Body(snack.center.x, snack.center.y - West.BodyLineH(edge) / 2f + edge, status, edge,
                          West.Cream, TextAnchor.UpperCenter);
            }
            West.Body(sw - 20 * s, sh - 34 * s, "v" + Plugin.Version, edge, new Color(0.95f, 0.85f, 0.6f, 0.6f),
                      TextAnchor.UpperRight);
        }

        /// <summary>The play controls: offline it offers solo, hosting, joining and the game's own menu;
        /// the host gets START and invites; a client waits on the host.</summary>
        private float DrawSaloon(Rect r, float s, NetSession net, bool online, bool host, bool client)
        {
            float small = West.Big, tiny = West.Small, edge = Mathf.Max(1, Mathf.Round(2 * s));
            West.Board(r, small, new Color(0.55f, 0.40f, 0.30f), 1f);
            float x = r.x + 30 * s, w = r.width - 60 * s, y = r.y + 30 * s;
            float fonts = Mathf.Round(4 * s), fontm = Mathf.Round(3 * s);
            Color tan = new Color(0.72f, 0.50f, 0.32f);   // the leather page's buttons
            Color leather = new Color(0.42f, 0.30f, 0.24f);
            if (!online)
            {
                if (West.Button(new Rect(x, y, w, 86 * s), "PLAY VS AI", fonts, West.Gold, true, true)) StartSolo();
                y += 104 * s;
                // Opening a host closes the join help.
                if (West.Button(new Rect(x, y, w, 70 * s), "HOST A POSSE", fontm, tan)) { _joinHelp = false; net.HostSteam(); Sfx.UiMove(); }
                y += 82 * s;
                if (West.Button(new Rect(x, y, w, 70 * s), "JOIN A FRIEND", fontm, tan)) { _joinHelp = !_joinHelp; Sfx.UiMove(); }
                y += 82 * s;
                if (_joinHelp)
                {
                    var help = new Rect(x, y, w, 120 * s);
                    West.Sheet(help, tiny);
                    West.BodyWrap(new Rect(help.x + 16 * s, help.y + 14 * s, help.width - 32 * s, help.height - 24 * s),
                        "Accept your friend's Steam invite, or use your launcher's Join button. You'll land in their lobby with your face.",
                        edge, West.InkDark, TextAnchor.UpperLeft, 1f, false, 1f);
                    y += 134 * s;
                }
                if (West.Button(new Rect(x, y, w, 70 * s), "FACE MAKER", fontm, tan)) FaceMaker.Show();
                y += 82 * s;
                if (West.Button(new Rect(x, y, w, 56 * s), "GUNGEON MENU", tiny, leather)) { _gungeonMenu = true; _joinHelp = false; Sfx.UiBack(); }
                y += 64 * s;
                West.Body(r.center.x, y, "Options, quit, or a normal run", edge,
                          new Color(0.95f, 0.85f, 0.65f, 0.75f), TextAnchor.UpperCenter);
                y += West.BodyLineH(edge) + 8 * s;
                if (Plugin.DevTools.Value)
                {
                    float half = (w - 8 * s) / 2f;
                    if (West.Button(new Rect(x, y, half, 44 * s), "HOST LOCAL", tiny, leather))
                        net.HostUdp(27555);
                    _joinText = GUI.TextField(new Rect(x + half + 8 * s, y, half - 70 * s, 44 * s), _joinText);
                    if (West.Button(new Rect(x + w - 62 * s, y, 62 * s, 44 * s), "JOIN", tiny, leather))
                        net.JoinUdp(_joinText);
                    y += 44 * s;
                }
                y += 14 * s;
                // The volume panel's bottom is the page bottom that DrawMenu measures.
                return VolumePanel.Draw(x, y, w, s);
            }
            if (host)
            {
                if (West.Button(new Rect(x, y, w, 86 * s), "START MATCH", fonts, West.Gold, true, true))
                {
                    FaceMaker.Open = false;
                    MatchDirector.Instance.StartMatch(MatchState.Settings);
                }
                y += 104 * s;
                // Invites are only offered on the Steam transport.
                if (net.Transport is SteamTransport)
                {
                    if (West.Button(new Rect(x, y, w, 70 * s), "INVITE FRIENDS", fontm, tan)) net.InviteFriends();
                    y += 82 * s;
                }
                if (West.Button(new Rect(x, y, w, 70 * s), "FACE MAKER", fontm, tan)) FaceMaker.Show();
                y += 82 * s;
                if (West.Button(new Rect(x, y, w, 56 * s), "CLOSE THE GAME", tiny, leather)) { net.Leave(); Sfx.UiBack(); }
                y += 70 * s;
                y += West.BodyWrap(new Rect(x, y, w, 90 * s), "Friends join through your Steam invite or your launcher's join link. Start when your posse is in.",
                                   edge, new Color(0.95f, 0.85f, 0.65f, 0.8f), TextAnchor.UpperCenter, 1f, false, 1f) + 10 * s;
                return VolumePanel.Draw(x, y, w, s);
            }
            // Client waiting on the host
            var flag = new Rect(x, y, w, 86 * s);
            West.Plate(flag, small, new Color(0.6f, 0.45f, 0.3f));
            string wait = NetSession.IsConnecting ? "RIDING IN..." : "WAITING ON THE HOST";
            float waitClip = West.Fit(wait, w - 30 * s, Mathf.Round(3 * s), 1f);
            West.Ink(flag.center.x, flag.center.y - West.LineH(waitClip) / 2f, wait, waitClip, West.InkDark, TextAnchor.UpperCenter);
            y += 104 * s;
            if (West.Button(new Rect(x, y, w, 70 * s), "FACE MAKER", fontm, tan)) FaceMaker.Show();
            y += 82 * s;
            if (West.Button(new Rect(x, y, w, 56 * s), "LEAVE", tiny, leather)) { net.Leave(); Sfx.UiBack(); }
            y += 70 * s;
            y += West.BodyWrap(new Rect(x, y, w, 90 * s), "Change your face while you wait: everyone in the lobby sees it.",
                               edge, new Color(0.95f, 0.85f, 0.65f, 0.8f), TextAnchor.UpperCenter, 1f, false, 1f) + 10 * s;
            return VolumePanel.Draw(x, y, w, s);
        }

        /// <summary>The posse board: one poster per human in the lobby, the AI gang under them.
        /// Offline it is your one poster and however many bots the rules say.</summary>
        private void DrawPosse(Rect r, float s, NetSession net, bool online, MatchSettings set)
        {
            float sub = West.Small;
            float edge = Mathf.Max(1, Mathf.Round(2 * s));
            // Online with no humans listed yet (still dialling), you count as the one fighter.
            int live = online && net.Humans.Count > 0 ? net.Humans.Count : 1;   // pre-connect: you stand alone
            // Eight fighters at most, so the bots get what the humans leave.
            int room = 8 - live;
            int shown = Mathf.Clamp(set.Bots, 0, room);
            // With one human and 0 bots set, the board still shows 1 bot, matching the fighter
            // count on the rules page.
            if (live + shown < 2) shown = 2 - live;   // a duel needs two: the bot gang tops it up
            // The wall sign
            West.LeatherLine(r.center.x, r.y - 10 * s, online ? "THE POSSE" : "YOUR GUNSLINGER",
                             Mathf.Round(4 * s), West.GoldHi);
            float py = r.y + 80 * s;
            if (!online)   // one poster: your own
            {
                float pw = 270 * s, ph = pw * 82f / 60f;   // poster art is 60:82
                var poster = new Rect(r.center.x - pw / 2f, py, pw, ph);
                if (DrawPoster(poster, s, NetSession.LocalName(), MyColor(), FaceBook.Current, null,
                               true, tilt: -1.5f)) FaceMaker.Show();
                West.Body(r.center.x, poster.yMax + 22 * s, "Click your poster to change your face", edge,
                          new Color(0.95f, 0.85f, 0.65f, 0.8f), TextAnchor.UpperCenter);
                Gang(r.center.x, poster.yMax + 54 * s, shown, s);
                DrawColors(r.center.x, poster.yMax + 92 * s, s, net, r.width);
                return;
            }
            int n = net.Humans.Count;
            // With 6 humans it is 4 per row and 2 rows, the second row of 2 centred by onRow. With
            // 0 humans perRow is 1 and rows is 0.
            int perRow = n <= 4 ? Mathf.Max(1, n) : 4;   // the gang wraps into rows past four
            int rows = (n + perRow - 1) / perRow;
            float pw2 = (r.width - (perRow - 1) * 24 * s) / perRow;
            // Posters are capped at 220 (140 once there are two rows or more), so a wide page
            // doesn't blow them up.
            pw2 = Mathf.Min(rows > 1 ? 140 * s : 220 * s, pw2);
            float ph2 = pw2 * 82f / 60f;   // poster art is 60:82: row height follows the actual board
            // Each poster is inked in its player's resolved colour.
            int[] inkBy = net.ResolvedColors();
            for (int i = 0; i < n; i++)
            {
                var h = net.Humans[i];
                int ri = i / perRow, ci = i % perRow;
                int onRow = Mathf.Min(perRow, n - ri * perRow);
                float rowW = onRow * pw2 + (onRow - 1) * 24 * s;
                var poster = new Rect(r.center.x - rowW / 2f + ci * (pw2 + 24 * s),
                                      py + ri * (ph2 + 40 * s), pw2, ph2);
                // Your own poster follows the face currently in the face book. Everyone else's is
                // resolved from their Look and Face.
                var design = h.IsLocal ? FaceBook.Current : FaceDesign.Resolve(h.Look, h.Face);
                // Peer 0 is tagged as the host.
                string note = h.Peer == 0 ? "HOST" : null;
                // A touch of tilt, different per poster
                float tilt = ((i * 37 % 7) - 3) * 0.6f;
                if (DrawPoster(poster, s, h.Name, FighterManager.Palette[inkBy[i]], design,
                               note, h.IsLocal, tilt)
                    && h.IsLocal) FaceMaker.Show();
            }
            float after = py + rows * (ph2 + 40 * s) + 6 * s;
            Gang(r.center.x, after, shown, s);
            DrawColors(r.center.x, after + 36 * s, s, net, r.width);
        }

        /// <summary>The bot gang under the posters, with the chosen AI difficulty.</summary>
        private static void Gang(float cx, float y, int bots, float s)
        {
            if (bots <= 0) return;
            string diff = "";
            // The last row with a matching Id wins. An unknown difficulty just leaves the suffix
            // off.
            foreach (BotsRow row in Sheets.Bots)
                if (row.Id == MatchState.Settings.BotDifficulty) diff = row.Name;
            string line = "+ " + bots + (bots == 1 ? " AI GUNSLINGER" : " AI GUNSLINGERS")
                        + (diff != "" ? "  (" + diff.ToUpperInvariant() + ")" : "");
            West.Text(cx, y, line, West.Small, West.Cream, TextAnchor.UpperCenter);
        }

        /// <summary>The face as a wanted poster: parchment, an ink-framed portrait, the name in the
        /// player's colour and a tag line. Returns true for a click on your own poster (the way in to the face maker).</summary>
        private static bool DrawPoster(Rect r, float s, string name, Color col, FaceDesign d,
                                       string tag, bool you, float tilt)
        {
            bool hover = you && GUI.enabled && r.Contains(Event.current.mousePosition);
            // Drawing happens only on Repaint. The click test at the end runs on every event.
            if (Event.current.type == EventType.Repaint)
            {
                // The matrix is saved so the rotation below applies to this poster alone.
                var gui = GUI.matrix;
                // A hovered poster straightens, which marks it as clickable.
                GUIUtility.RotateAroundPivot(hover ? 0f : tilt, r.center);
                // A plain cast shadow, the way a poster hangs against a wall
                Gfx.Fill(new Rect(r.x + 6 * s, r.y + 8 * s, r.width, r.height), new Color(0, 0, 0, 0.45f));
                GUI.DrawTexture(r, Showdown.Parchment());
                var ink = new Color(0.27f, 0.15f, 0.07f);
                float m = r.width * 0.08f;   // keep the plate well clear of the torn edges
                // WANTED across the top band
                float cap = West.Fit("WANTED", r.width * 0.78f, Mathf.Round(8 * s), 2f);
                West.Ink(r.center.x, r.y + m * 0.6f + (r.height * 0.14f - West.LineH(cap)) / 2f,
                         "WANTED", cap, ink, TextAnchor.UpperCenter);
                float side = r.width * 0.62f;
                var port = new Rect(r.center.x - side / 2f, r.y + r.height * 0.20f, side, side);
                Gfx.Fill(new Rect(port.x - 3 * s, port.y - 3 * s, port.width + 6 * s, port.height + 6 * s), ink);
                Gfx.Fill(port, hover ? new Color(1f, 0.93f, 0.75f) : new Color(0.93f, 0.84f, 0.64f));
                float ps = port.width * 0.62f;   // the face inside the frame, a little less
                Faces.DrawPortrait(new Rect(port.center.x - ps / 2f, port.yMax - ps - port.width * 0.06f, ps, ps),
                                   col, d);
                // Name and tag line under the portrait
                float ny = port.yMax + 8 * s;
                float fit = West.Fit(name, r.width * 0.86f, Mathf.Round(4 * s), 1f);
                West.Ink(r.center.x, ny, name, fit, new Color(col.r * 0.55f, col.g * 0.55f, col.b * 0.55f),
                         TextAnchor.UpperCenter);
                ny += West.LineH(fit) + 8 * s;
                // With no tag the poster reads DEAD OR ALIVE. Only a HOST tag gets the star.
                string line = tag ?? "DEAD OR ALIVE";
                float fit2 = West.Fit(line, r.width * 0.8f, Mathf.Round(2 * s), 1f);
                West.Ink(r.center.x, ny, line, fit2, ink, TextAnchor.UpperCenter);
                if (tag == "HOST") West.Star(new Vector2(r.xMax - r.width * 0.14f, r.y + r.height * 0.24f),
                                             Mathf.Max(1, Mathf.Round(1.5f * s)), 1f);
                // The matrix is restored before the YOU label and the button, so neither is
                // rotated.
                GUI.matrix = gui;
                if (you) West.Text(r.center.x, r.yMax + 8 * s, hover ? "EDIT FACE" : "YOU",
                                   West.Small, West.GoldHi, West.Gold, West.GoldLo, TextAnchor.UpperCenter);
            }
            // The hit area is the unrotated rect, and only your own poster gets one.
            return you && GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        /// <summary>The house rules: mode, AI gang size, AI difficulty and the gun pool.</summary>
        private float DrawRules(Rect r, float s, NetSession net, MatchSettings set, bool online, bool host, bool client)
        {
            float small = West.Big, tiny = West.Small, edge = Mathf.Max(1, Mathf.Round(2 * s));
            West.Board(r, small, new Color(0.55f, 0.40f, 0.30f), 1f);
            float x = r.x + 30 * s, w = r.width - 60 * s, y = r.y + 26 * s;
            // HOUSE RULES as a sign at the top of the page
            var sign = new Rect(x + w / 2f - 140 * s, y, 280 * s, 52 * s);
            West.Plate(sign, tiny);
            float rc = West.Fit("HOUSE RULES", sign.width - 30 * s, Mathf.Round(3 * s), 1f);
            West.Ink(sign.center.x, sign.center.y - West.LineH(rc) / 2f, "HOUSE RULES",
                     rc, West.InkDark, TextAnchor.UpperCenter);
            y += 76 * s;
            // Clients see the rules but can't change them. GUI stays disabled too while the face
            // maker is open (guiOn).
            bool canEdit = !client;
            bool guiOn = GUI.enabled;
            GUI.enabled = guiOn && canEdit;   // only the host edits the rules
            Color leather = new Color(0.40f, 0.30f, 0.24f);
            West.Text(x, y, "MODE", tiny, West.GoldHi, West.Gold, West.GoldLo);
            y += West.LineH(tiny) + 10 * s;
            float half = (w - 12 * s) / 2f;
            if (Choice(new Rect(x, y, half, 54 * s), "CHAMBERS", set.Mode == MatchMode.Chambers, canEdit, s))
            { set.Mode = MatchMode.Chambers; Changed(host); }
            if (Choice(new Rect(x + half + 12 * s, y, half, 54 * s), "ENDLESS", set.Mode == MatchMode.Endless, canEdit, s))
            { set.Mode = MatchMode.Endless; Changed(host); }
            y += 64 * s;
            var desc = new Rect(x, y, w, 96 * s);
            West.Sheet(desc, tiny);
            West.BodyWrap(new Rect(desc.x + 14 * s, desc.y + 12 * s, desc.width - 28 * s, desc.height - 20 * s),
                set.Mode == MatchMode.Chambers
                    ? "Six chambers in a random order: two rounds, then a random boss. The most round wins takes the match."
                    : "The chambers loop and get meaner until a boss wipes the lot of you.",
                edge, West.InkDark, TextAnchor.UpperLeft, 1f, false, 1f);
            y += 116 * s;
            // AI gang: the room left over
            int live = online && net.Humans.Count > 0 ? net.Humans.Count : 1;
            int room = 8 - live;
            // A stored bot count above the room left is shown as the room.
            int shown = Mathf.Min(set.Bots, room);
            West.Text(x, y, "AI GUNSLINGERS", tiny, West.GoldHi, West.Gold, West.GoldLo);
            // With 1 human and 0 bots this reads 2/8, counting the bot added so a duel has two.
            West.Body(x + w, y, (live + Mathf.Max(shown, 2 - live)) + "/" + 8 + " fighters",
                      edge, new Color(0.95f, 0.85f, 0.65f, 0.8f), TextAnchor.UpperRight);
            y += West.LineH(tiny) + 10 * s;
            // Count in the middle, - and + buttons on either side
            if (West.Button(new Rect(x, y, 70 * s, 58 * s), "-", Mathf.Round(4 * s), leather, canEdit && shown > 0))
            { set.Bots = Mathf.Max(0, shown - 1); Changed(host); }
            var tally = new Rect(x + 82 * s, y, w - 164 * s, 58 * s);
            West.Strip(tally, tiny);
            string n = shown.ToString();
            West.Text(tally.center.x, tally.center.y - West.LineH(Mathf.Round(4 * s)) / 2f, n,
                      Mathf.Round(4 * s), West.Cream, TextAnchor.UpperCenter);
            // + is disabled at the room left, so humans plus bots never pass eight.
            if (West.Button(new Rect(x + w - 70 * s, y, 70 * s, 58 * s), "+", Mathf.Round(4 * s), leather, canEdit && shown < room))
            { set.Bots = Mathf.Min(room, shown + 1); Changed(host); }
            y += 78 * s;
            // AI difficulty
            West.Text(x, y, "AI GRIT", tiny, West.GoldHi, West.Gold, West.GoldLo);
            y += West.LineH(tiny) + 10 * s;
            // Only the first three difficulty rows get a card. Max(1) below keeps the width finite
            // if there are none.
            int cards = Mathf.Min(3, Sheets.Bots.Length);
            float cw = (w - (cards - 1) * 10 * s) / Mathf.Max(1, cards);
            for (int i = 0; i < cards; i++)
            {
                var diff = Sheets.Bots[i];
                if (Choice(new Rect(x + i * (cw + 10 * s), y, cw, 54 * s), diff.Name,
                           set.BotDifficulty == diff.Id, canEdit, s))
                { set.BotDifficulty = diff.Id; Changed(host); }
            }
            y += 54 * s;
            y += 20 * s;
            // Guns: the balanced sheet or every gun in the game
            West.Text(x, y, "GUNS", tiny, West.GoldHi, West.Gold, West.GoldLo);
            y += West.LineH(tiny) + 10 * s;
            if (Choice(new Rect(x, y, half, 54 * s), "BALANCED", !set.Pandora, canEdit, s))
            { set.Pandora = false; Changed(host); }
            if (Choice(new Rect(x + half + 12 * s, y, half, 54 * s), "PANDORA'S BOX", set.Pandora, canEdit, s))
            { set.Pandora = true; Changed(host); }
            y += 64 * s;
            var gdesc = new Rect(x, y, w, 76 * s);
            West.Sheet(gdesc, tiny);
            West.BodyWrap(new Rect(gdesc.x + 14 * s, gdesc.y + 12 * s, gdesc.width - 28 * s, gdesc.height - 20 * s),
                set.Pandora ? "Every gun in the Gungeon, " + (GunPool.All.Count) + " of them. Wild, swingy, glorious."
                            : Sheets.Guns.Length + " hand-tuned guns, priced and balanced against each other. The fair fight.",
                edge, West.InkDark, TextAnchor.UpperLeft, 1f, false, 1f);
            y += 76 * s;
            // Restored before the client note, so the note isn't greyed out.
            GUI.enabled = guiOn;
            if (client)
            {
                y += 14 * s;
                West.Body(r.center.x, y, "The host sets the rules", edge,
                          new Color(0.95f, 0.85f, 0.65f, 0.75f), TextAnchor.UpperCenter);
                y += West.BodyLineH(edge);
            }
            // The page bottom is returned; DrawMenu caches it as this page's height.
            return y;
        }

        private static bool Choice(Rect r, string label, bool on, bool can, float s)
        {
            // The lit option stays enabled-looking even when editing is off, so a client can read
            // the current rule. A client still can't click it, because GUI.enabled is off for the
            // whole page.
            if (West.Button(r, label, Mathf.Round(3 * s), on ? West.Gold : new Color(0.40f, 0.30f, 0.24f),
                            can || on, on) && !on)
            { Sfx.UiMove(); return true; }
            return false;
        }

        private static void Changed(bool host)
        {
            if (host) Sync.SendLobbyRoster();   // the host's rules reach the lobby at once
        }
    }
}
