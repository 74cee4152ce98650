/*
 * Runs a cooking station's whole interaction in one overlay canvas: a recipe menu first, then the
 * chosen dish's steps as a row of minigames, then a scored result that consumes or returns
 * ingredients. Show or ShowGuest keeps a single static instance. The host path goes from Init to
 * BuildMenu, then to OnRecipeChosen or MenuStart, then to RunSteps, and ends in FinishRoutine or
 * MenuFinishRoutine. Feast recipes take RunFeast instead, which splits games among nearby players
 * through FeastNet and ends with a shared sprinkle. Each step adds to _points/_maxPoints, and in
 * menu mode also to per-recipe arrays. Update watches for cancel, distance and countdown timeout,
 * and Close/OnDestroy release the input block, world camera, studio and station claim.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CookingQTE
{
    /// <summary>
    /// Kazanı kullanınca açılan TEK ekran: menü + oyun. Menüden yemek seçilince
    /// seçilen yemeğin adımları aynı ekranın üstünde oynanır, ardından dönülür.
    /// </summary>
    public class CauldronUIController : MonoBehaviour
    {
        private CraftingStation _station;
        private Player _player;
        private List<CauldronRecipeEntry> _recipes;
        private Recipe _recipe;
        /// <summary>
        /// Single requirement chosen by ChooseOnlyOne for one-ingredient recipes; null for normal
        /// recipes, menu mode and feasts. It is passed to BuildSteps, Biomes.OfRecipe and
        /// ApplyOutcome, so all three see the same choice.
        /// </summary>
        private Piece.Requirement _only;
        /// <summary>
        /// Token from NetSync.Claim in Init, handed back to NetSync.Release in OnDestroy; the guest
        /// path never claims, so a guest keeps the default 0.
        /// </summary>
        private int _claim;
        /// <summary>
        /// The one open controller; Show and ShowGuest destroy the previous instance before
        /// assigning a new one, and OnDestroy clears this only while it still points at the dying
        /// object.
        /// </summary>
        private static CauldronUIController _instance;

        private GameObject _canvasRoot;
        private CraftingMenu _menu;
        private GameObject _gameRoot;
        private GameObject _stepRoot;
        private Text _headerText;
        private Text _statusText;
        /// <summary>
        /// Step-chip size, gap and height in canvas units used by BuildStepStrip; three chips span
        /// 3*44 + 2*8 = 148 units centred on x = 0.
        /// </summary>
        private const float StripSlot = 44f;
        private const float StripGap = 8f;
        private const float StripY = 222f;
        private CountdownOverlay _countdown;
        private Studio _studio;
        private CauldronScene _cauldronScene;
        private SurfaceScene _butcherScene;
        private WorldView _world;
        private List<CauldronStepDef> _steps;
        /// <summary>
        /// Minigame currently being played; UpdateSafe ticks it every frame, and it is disposed
        /// after its result pause, on exit, or in Close.
        /// </summary>
        private IMinigameStep _activeStep;
        /// <summary>
        /// Running total of earned points over all finished steps; _maxPoints holds the matching
        /// maximum, and their ratio decides the outcome.
        /// </summary>
        private float _points;
        private float _maxPoints;
        /// <summary>
        /// True once the current step's points were added, so HandleExit does not count the same
        /// step a second time.
        /// </summary>
        private bool _activeCounted;
        /// <summary>
        /// Set when the first countdown ends; before that, HandleExit and FeastCancel close without
        /// scoring or refund screens.
        /// </summary>
        private bool _started;
        /// <summary>
        /// Set when a result routine starts; Show refuses to replace the screen, and UpdateSafe
        /// ignores cancel, distance and timeout while it is true.
        /// </summary>
        private bool _finishing;
        /// <summary>
        /// Pairs the Safety.Block call with exactly one Safety.ReleaseInput, whichever of LetGo,
        /// Close or OnDestroy runs first.
        /// </summary>
        private bool _inputBlocked;
        private const float SummaryTime = 1.8f;
        /// <summary>
        /// Four parallel lists indexed by step number, filled once by BuildStepStrip: chip rect,
        /// icon, score label and active-outline.
        /// </summary>
        private readonly List<RectTransform> _stripSlots = new List<RectTransform>();
        private readonly List<Image> _stripIcons = new List<Image>();
        private readonly List<Text> _stripScores = new List<Text>();
        private readonly List<Outline> _stripActive = new List<Outline>();
        /// <summary>
        /// Ticked each frame with the active step cast as IGhostDemo; it is destroyed in Close.
        /// </summary>
        private readonly GhostDriver _ghost = new GhostDriver();
        /// <summary>
        /// Index of the step being played, -1 before any; HandleExit adds estimated maxima for
        /// every step after it.
        /// </summary>
        private int _currentIndex = -1;
        /// <summary>
        /// Portion multiplier applied to ingredient checks, output amounts and half-back refunds;
        /// it is 1 unless the Double perk allows more.
        /// </summary>
        private int _mult = 1;

        // Ziyafet: masanın yakınındaki en fazla 3 oyuncu oyunları paylaşır,
        // sonunda kurucu ziyafeti tamamlar.
        private bool _feast;
        /// <summary>
        /// This player's committed feast mistakes; live misses of the running game are added
        /// separately by SharedMistakes.
        /// </summary>
        private int _feastMistakes;
        /// <summary>
        /// Sum of this player's per-game scores, each normalised to 0..1 by PlayFeastGame.
        /// </summary>
        private float _feastScore;
        /// <summary>
        /// Count of feast games this player finished, published to peers with WriteMine.
        /// </summary>
        private int _feastPlayed;
        /// <summary>
        /// Games this player won, that is scored at least 0.5 without being aborted.
        /// </summary>
        private int _feastWins;
        private Recipe _feastRecipe;
        /// <summary>
        /// True on a joining player's screen; such a screen never fills the table or produces the
        /// dish.
        /// </summary>
        private bool _feastGuest;
        /// <summary>
        /// Player id of the feast host, read from the host Player in InitGuest and used to poll
        /// host state and plan.
        /// </summary>
        private long _feastHostId;
        /// <summary>
        /// On the host, the joiners accepted in the lobby; on a guest, every other player in the
        /// plan, host included, so shared totals cover everyone.
        /// </summary>
        private readonly List<long> _feastPeers = new List<long>();
        /// <summary>
        /// Host only: how many games each peer was given, used by WaitPeers to count progress.
        /// </summary>
        private readonly Dictionary<long, int> _peerGames = new Dictionary<long, int>();

        // Ziyafetin hata işaretleri ve masası.
        private ResultMarks _feastMarks;
        private FeastTable _feastTable;
        /// <summary>
        /// Position and scale of the mistake pips on the canvas.
        /// </summary>
        private const float MistakeY = 368f;
        private const float MistakeScale = 2.2f;
        private const float MistakeX = -10f;
        /// <summary>
        /// Creates the pips on first use once a canvas exists, then shows the count clamped to
        /// 0..FailMistakes; a shared total of 6 with a cap of 4 displays 4.
        /// </summary>
        private void SetFeastMistakes(int mistakes)
        {
            if (_feastMarks == null && _canvasRoot != null)
            {
                _feastMarks = new ResultMarks(_canvasRoot.transform, new Vector2(MistakeX, MistakeY), 0, FeastMode.FailMistakes, false);
                _feastMarks.SetScale(MistakeScale);
            }
            if (_feastMarks != null) _feastMarks.Sync(0, 0, 0, Mathf.Clamp(mistakes, 0, FeastMode.FailMistakes));
        }

        /// <summary>
        /// Number of feast games including the sprinkle finisher, at least 1; four games plus a
        /// sprinkle gives 5, which is the divisor for fill and score.
        /// </summary>
        private int FeastGames { get { return Mathf.Max(1, _steps != null ? _steps.Count : 1); } }

        /// <summary>
        /// Host-only table fill: wins over games, for example 3 wins of 5 gives 0.6, applied to the
        /// local table and broadcast through NetSync.SetFeast.
        /// </summary>
        private void FillTable()
        {
            if (_feastGuest) return; // kurucunun masası, katılanın yerel sayaçlarıyla dolmaz
            float fill = (float)TotalWins / FeastGames;
            if (_feastTable != null) _feastTable.SetFill(fill, true);
            NetSync.SetFeast(_feastRecipe.m_item.gameObject.name, fill);
        }

        /// <summary>
        /// Called from Close: clears feast networking, waiting text, tally, pips and table, and
        /// resets the broadcast feast only when this screen ran a feast.
        /// </summary>
        private void CleanupFeast()
        {
            if (_feast) FeastNet.Clear();
            if (_feastWait != null) UnityEngine.Object.Destroy(_feastWait.gameObject);
            _feastWait = null;
            ResultMarks.EndTally();
            if (_feastMarks != null) _feastMarks.Destroy();
            _feastMarks = null;
            if (_feastTable != null) _feastTable.Destroy();
            _feastTable = null;
            if (_feast) NetSync.SetFeast("", 0f);
        }

        /// <summary>Tarif ziyafete uygunsa ziyafetin adımlarını kurar.</summary>
        private bool TryBeginFeast(Recipe recipe)
        {
            if (!FeastMode.Enabled) return false;
            if (!FeastMode.IsFeastRecipe(recipe)) return false;
            if (!FeastMode.InScope(recipe)) return false;

            // Builds the recipe's full step list with no only-one requirement; each entry is then
            // sorted into tray, herb blend, playable game or skipped.
            List<CauldronStepDef> all = CauldronRecipes.BuildSteps(recipe, _station, null);
            var steps = new List<CauldronStepDef>();
            var skipped = new List<CauldronStepDef>();
            ItemDrop herbBlend = null;
            var tray = new StringBuilder();
            foreach (CauldronStepDef raw in all)
            {
                // Entries without an ingredient cannot become games and are dropped before any
                // check.
                if (raw == null || raw.Ingredient == null) continue;
                // Tray ingredients are only written to the log line and never played.
                if (FeastMode.IsTray(raw.Ingredient))
                {
                    tray.Append(raw.Ingredient.gameObject.name + "=tepsi  ");
                    continue;
                }
                // The first herb-blend ingredient is held back to become the closing sprinkle
                // rather than a normal game.
                if (herbBlend == null && FeastMode.IsHerbBlend(raw.Ingredient)) { herbBlend = raw.Ingredient; continue; }
                // Overrides are applied before Prepare, so Prepare judges the overridden step;
                // steps it rejects go to the skipped list.
                FeastMode.ApplyOverride(recipe, raw);
                if (FeastMode.Prepare(raw))
                {
                    steps.Add(raw);
                    tray.Append(raw.Ingredient.gameObject.name + "=" + CauldronRecipes.GetMechanic(raw) + "  ");
                }
                else skipped.Add(raw);
            }
            // baharat bulunmadıysa atlanan ilk malzeme sona serpilir
            if (herbBlend == null && skipped.Count > 0) { herbBlend = skipped[0].Ingredient; skipped.RemoveAt(0); }
            foreach (CauldronStepDef extra in skipped) tray.Append(extra.Ingredient.gameObject.name + "=sadece harcanır  ");
            // When nothing was playable, the skipped steps become the games, minus the first,
            // which was already taken as the sprinkle above.
            if (steps.Count == 0) steps = skipped;
            // Returning false here sends the recipe down the normal cooking path in
            // OnRecipeChosen.
            if (steps.Count == 0 && herbBlend == null) return false;

            // From here the controller is in feast mode; _steps is a fresh copy, so the local
            // lists can be dropped.
            _feast = true;
            _feastRecipe = recipe;
            _steps = new List<CauldronStepDef>(steps);
            if (herbBlend != null)
            {
                // The sprinkle step is always appended last, and RunFeast and FeastHeader find it
                // by its FeastSprinkle mechanic.
                _steps.Add(new CauldronStepDef
                {
                    Label = Localization.instance.Localize(herbBlend.m_itemData.m_shared.m_name),
                    Icon = UIFactory.GetItemIcon(herbBlend),
                    Ingredient = herbBlend,
                    Mechanic = MechanicType.FeastSprinkle,
                });
                tray.Append("bitiş: " + herbBlend.gameObject.name + "=serp");
            }
            else tray.Append("bitiş: baharat bulunamadı (serpme yok)");
            // One log line shows each ingredient's role, built up in tray during the sort.
            Log.Info("[ChefsKiss] Ziyafet " + recipe.m_item.gameObject.name + ": " + tray);
            return true;
        }

        /// <summary>Ziyafet için dünya kamerasını masanın ya da kazanın başına yerleştirir.</summary>
        private void StartFeastView()
        {
            // Places the world camera at the prep table or at the cauldron; if placement fails or
            // throws, the camera is released and _world stays null.
            try
            {
                _world = WorldView.Create(_player);
                bool placed = CauldronRecipes.IsPrepTable(_station)
                    ? WorldStirStep.PlaceAtTable(_station, _world)
                    : WorldStirStep.PlaceAtCauldron(_station, _world, out _, out _);
                if (!placed)
                { Log.Info("[ChefsKiss] Ziyafet: masanın etrafında kameraya yer yok, masa görünmeyecek"); ReleaseWorld(); }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[ChefsKiss] Ziyafet kamerası kurulamadı: " + e.Message); ReleaseWorld(); }
        }

        /// <summary>Hatalar toplu sayılır. live ile geçerli oyunun o ana kadarki hataları da katılır.</summary>
        private int SharedMistakes(bool live)
        {
            // Adds own committed mistakes, the running game's live misses when asked, and each
            // present peer's committed and live misses; own 1 + live 1 + peer 1 + 0 gives 3.
            int total = _feastMistakes + (live && ResultMarks.TallyActive ? ResultMarks.TallyMisses() : 0);
            foreach (long peer in _feastPeers)
            {
                FeastNet.Peer p = FeastNet.Read(peer);
                if (p.Present) total += p.Miss + p.Live;
            }
            return total;
        }
        /// <summary>
        /// Own wins plus each present peer's published wins; a peer no longer present adds nothing.
        /// </summary>
        private int TotalWins
        {
            get
            {
                int total = _feastWins;
                foreach (long peer in _feastPeers) { FeastNet.Peer p = FeastNet.Read(peer); if (p.Present) total += p.Wins; }
                return total;
            }
        }
        /// <summary>
        /// Own summed scores plus each present peer's; FinishFeast divides this by FeastGames.
        /// </summary>
        private float TotalScore
        {
            get
            {
                float total = _feastScore;
                foreach (long peer in _feastPeers) { FeastNet.Peer p = FeastNet.Read(peer); if (p.Present) total += p.Score; }
                return total;
            }
        }

        /// <summary>Kurucu 4. hatada yattıysa katılanın oyunu da biter.</summary>
        private bool HostFailed { get { return _feastGuest && FeastNet.HostStateOf(_feastHostId) == FeastNet.StateFailed; } }

        /// <summary>
        /// True when any other player stands within FeastNet.JoinRange of the given point; RunFeast
        /// opens the lobby only in that case.
        /// </summary>
        private static bool OthersNear(Vector3 at)
        {
            foreach (Player other in Player.GetAllPlayers())
                if (other != null && other != Player.m_localPlayer && Vector3.Distance(other.transform.position, at) <= FeastNet.JoinRange) return true;
            return false;
        }

        /// <summary>Kurucunun ziyafeti: oyunlar oyunculara dağıtılır, kurucu kendi payını oynar,
        /// katılanları bekler ve son serpmeyle ziyafeti tamamlar.</summary>
        private IEnumerator RunFeast()
        {
            // Feast title in orange bold rich text, reused by the header on every game.
            string title = "<b><color=#FFA13C>" + CauldronRecipes.DisplayName(_feastRecipe) + "</color></b>";
            StartFeastView();
            string itemName = _feastRecipe.m_item.gameObject.name;
            // The host creates the shared table and broadcasts a zero fill before any game is
            // played.
            _feastTable = FeastTable.Create(itemName, _station);
            NetSync.SetFeast(itemName, 0f);
            SetFeastMistakes(0);
            // Splits the steps into the sprinkle index, -1 if absent, and the list of ordinary
            // game indices.
            int sprinkle = -1;
            var games = new List<int>();
            for (int i = 0; i < _steps.Count; i++)
            {
                if (CauldronRecipes.GetMechanic(_steps[i]) == MechanicType.FeastSprinkle) sprinkle = i;
                else games.Add(i);
            }
            // Clears peers left from a previous lobby, so a solo run never reads stale ids.
            _feastPeers.Clear();
            _peerGames.Clear();
            // The lobby only runs with someone nearby; after it, _feastPeers holds the accepted
            // joiners, or nothing if none stayed.
            if (_station != null && OthersNear(_station.transform.position))
                yield return FeastLobby(title);

            var mine = new List<int>();
            // With no peers the host plays every ordinary game.
            if (_feastPeers.Count == 0) mine.AddRange(games);
            else
            {
                // Player 0 is the host; each part lists the ingredient names that player must
                // play, and guests rebuild their steps from these names.
                var players = new List<long> { FeastNet.MyId };
                players.AddRange(_feastPeers);
                var parts = new List<List<string>>();
                foreach (long id in players) parts.Add(new List<string>());
                // ilk oyun kurucuya, kalanlar katılanlara sırayla
                for (int g = 0; g < games.Count; g++)
                {
                    // Game 0 goes to the host and the rest rotate over the peers; with two peers
                    // and five games: g0 host, g1 p1, g2 p2, g3 p1, g4 p2.
                    int who = g == 0 ? 0 : 1 + (g - 1) % (players.Count - 1);
                    parts[who].Add(_steps[games[g]].Ingredient.gameObject.name);
                    if (who == 0) mine.Add(games[g]);
                    else _peerGames[players[who]] = (_peerGames.ContainsKey(players[who]) ? _peerGames[players[who]] : 0) + 1;
                }
                // The plan is published before the state turns to Playing, and RunFeastGuest reads
                // the plan only after the state leaves Lobby.
                string plan = FeastNet.MakePlan(players, parts);
                FeastNet.HostPlan(plan);
                FeastNet.HostState(FeastNet.StatePlaying);
                Log.Info("[ChefsKiss] Ziyafet ağ: " + players.Count + " oyuncu, plan " + plan);
            }
            // The host plays its share and stops early once shared mistakes reach the fail limit.
            foreach (int r in mine)
            {
                yield return PlayFeastGame(title, r);
                if (SharedMistakes(false) >= FeastMode.FailMistakes) break;
            }
            // Waits for peers and plays the sprinkle only while the feast has not failed.
            if (_feastPeers.Count > 0 && SharedMistakes(false) < FeastMode.FailMistakes) yield return WaitPeers(title);
            if (sprinkle >= 0 && SharedMistakes(false) < FeastMode.FailMistakes) yield return PlayFeastGame(title, sprinkle);
            // Final host state that waiting guests poll in RunFeastGuest: Failed at the mistake
            // limit, otherwise Done.
            if (_feastPeers.Count > 0) FeastNet.HostState(SharedMistakes(false) >= FeastMode.FailMistakes ? FeastNet.StateFailed : FeastNet.StateDone);
            yield return FinishFeast();
        }

        /// <summary>
        /// Yakındaki oyuncular ziyafete katılır; kurucu sol tıkla başlatır, en fazla iki katılan alınır.
        /// </summary>
        private IEnumerator FeastLobby(string title)
        {
            // Announces the feast item so nearby players can join, then loops until the host
            // clicks.
            FeastNet.HostBegin(_feastRecipe.m_item.gameObject.name);
            _headerText.text = title;
            float t = 0f;
            var joiners = new List<long>();
            while (true)
            {
                t += Time.deltaTime;
                // Joiner list is re-read every frame and trimmed to the first two, so a table
                // holds at most three players.
                joiners = FeastNet.Joiners(FeastNet.MyId, _station.transform.position);
                if (joiners.Count > 2) joiners.RemoveRange(2, joiners.Count - 2);
                _statusText.color = Color.white;
                _statusText.text = L.T("cauldronfeast.setting_up_feast_players", joiners.Count + 1, FeastNet.MaxPlayers) + "\n"
                    + "<size=20><color=#B0B0B0>" + (joiners.Count >= 2 ? L.T("cauldronfeast.table_full") : L.T("cauldronfeast.nearby_players_join_table", Plugin.GetKeyLabel() + "+E")) + " " + L.T("cauldronfeast.start_left_click") + "</color></size>";
                if (_feastTable != null) _feastTable.Tick(Time.deltaTime);
                // Clicks in the first 0.6 s are ignored; after that a left click starts with
                // whoever is in the list that frame.
                if (t > 0.6f && Input.GetMouseButtonDown(0)) break;
                yield return null;
            }
            _feastPeers.AddRange(joiners);
            _statusText.text = "";
            // If nobody joined, the network feast is cleared and RunFeast continues as a solo
            // feast.
            if (_feastPeers.Count == 0) { FeastNet.Clear(); yield break; }
            // Only peers still resolvable to a Player object appear in the joined message.
            var names = new List<string>();
            foreach (long id in _feastPeers)
            {
                Player p = FeastNet.Find(id);
                if (p != null) names.Add(p.GetPlayerName());
            }
            _player.Message(MessageHud.MessageType.TopLeft, L.T("cauldronfeast.joined_feast", string.Join(", ", names.ToArray())));
        }

        /// <summary>Katılanların kendi oyunlarını bitirmesini bekler.</summary>
        private IEnumerator WaitPeers(string title)
        {
            // Loops until every present peer reports its assigned games done, the shared mistake
            // limit is reached, or 300 s pass.
            float t = 0f;
            float fillT = 0f;
            while (true)
            {
                t += Time.deltaTime;
                int done = 0; int games = 0; bool all = true;
                foreach (long peer in _feastPeers)
                {
                    // A peer assigned 2 games that reports Done 1 adds 1 to done; an absent peer
                    // counts as fully done and does not block.
                    int g = _peerGames.ContainsKey(peer) ? _peerGames[peer] : 0;
                    FeastNet.Peer p = FeastNet.Read(peer);
                    games += g;
                    done += p.Present ? Mathf.Min(g, p.Done) : g;
                    if (p.Present && p.Done < g) all = false;
                }
                int mistakes = SharedMistakes(false);
                SetFeastMistakes(mistakes);
                _statusText.color = Color.white;
                _statusText.text = L.T("cauldronfeast.other_players_games", done, games);
                if (_feastTable != null) _feastTable.Tick(Time.deltaTime);
                if (_feastMarks != null) _feastMarks.Tick(Time.deltaTime);
                fillT -= Time.deltaTime;
                // Table fill is re-sent every 0.5 s rather than every frame; a final FillTable
                // runs after the loop.
                if (fillT <= 0f) { fillT = 0.5f; FillTable(); }
                if (all || mistakes >= FeastMode.FailMistakes || t > 300f) break;
                yield return null;
            }
            _statusText.text = "";
            FillTable();
        }

        /// <summary>
        /// Ziyafetin tek bir oyunu; sonuç hata ve porsiyon sayılarına işlenir, katılanlara gönderilir.
        /// </summary>
        private IEnumerator PlayFeastGame(string title, int r)
        {
            // Plays one feast game r, scores it 0..1, books misses and wins, publishes the totals,
            // then pauses 0.9 s before disposing the step.
            CauldronStepDef def = _steps[r];
            SetActiveStrip(r);
            Tier.BeginStep(def.Ingredient, first: true);
            FeastHeader(title, r);
            PrepareSceneForFeast();
            _currentIndex = r;
            _activeCounted = false;
            // The tally collects misses while the game runs, so SharedMistakes can include them
            // live and abort mid-game.
            ResultMarks.BeginTally();
            _activeStep = MakeFeastStep(def);
            _statusText.text = "";
            yield return _countdown.Run(3);
            _started = true;
            _activeStep.Begin();
            bool aborted = false;
            int shown = -1;
            while (!_activeStep.IsFinished)
            {
                if (_feastTable != null) _feastTable.Tick(Time.deltaTime);
                if (_feastMarks != null) _feastMarks.Tick(Time.deltaTime);
                int live = ResultMarks.TallyActive ? ResultMarks.TallyMisses() : 0;
                // With peers, this player's committed totals plus live misses are published each
                // frame with done = false.
                if (_feastPeers.Count > 0)
                    FeastNet.WriteMine(_feastPlayed, _feastScore, _feastWins, _feastMistakes, live, false);
                int mistakes = SharedMistakes(true);
                // The header is redrawn only when the shared mistake count changes.
                if (mistakes != shown) { shown = mistakes; FeastHeader(title, r, mistakes); }
                // 4. hata ya da kurucunun yenilgisi oyunu keser
                if (mistakes >= FeastMode.FailMistakes || HostFailed) { aborted = true; break; }
                yield return null;
            }
            // Normalises to 0..1 with the maximum floored at 0.0001 against division by zero; 7
            // points of 10 gives 0.7.
            float max = Mathf.Max(0.0001f, _activeStep.MaxPoints);
            float pts = Mathf.Clamp01(Mathf.Max(0f, _activeStep.Points) / max);
            // Misses come from the tally when active; otherwise a score below
            // FeastMode.MistakeBelow counts as one miss.
            int misses = ResultMarks.TallyActive ? ResultMarks.TallyMisses() : (pts < FeastMode.MistakeBelow ? 1 : 0);
            ResultMarks.EndTally();
            _feastMistakes += misses;
            _feastPlayed++;
            _feastScore += pts;
            _activeCounted = true;
            SetStripScore(r, pts, 1f);
            // A portion is won only with at least half the points and no abort; aborted games
            // still add their score and misses.
            if (!aborted && pts >= 0.5f) _feastWins++;
            if (_feastPeers.Count > 0)
                FeastNet.WriteMine(_feastPlayed, _feastScore, _feastWins, _feastMistakes, 0, true);
            // The win path refreshes the table fill; the loss path shows shared mistakes capped at
            // the limit, such as 3/4.
            if (!aborted && pts >= 0.5f)
            {
                FillTable();
                _statusText.text = L.T("cauldronfeast.portion") + (misses > 0 ? "   " + L.T("cauldronfeast.mistake", misses) : "");
                _statusText.color = CauldronRecipes.ScoreColor(pts);
            }
            else
            {
                _statusText.text = L.T("cauldronfeast.mistakes", Mathf.Min(SharedMistakes(false), FeastMode.FailMistakes) + "/" + FeastMode.FailMistakes);
                _statusText.color = new Color(0.91f, 0.38f, 0.30f);
                Sfx.Play(SfxKind.Miss, 1f, 0.08f);
            }
            FeastHeader(title, r);
            // Keeps the table and pips animating during the 0.9 s result pause.
            for (float w = 0f; w < 0.9f; w += Time.deltaTime)
            { if (_feastTable != null) _feastTable.Tick(Time.deltaTime); if (_feastMarks != null) _feastMarks.Tick(Time.deltaTime); yield return null; }
            _activeStep.Dispose();
            _activeStep = null;
        }

        /// <summary>Kazan ekranı açık mı.</summary>
        internal static bool IsOpen { get { return _instance != null; } }
        /// <summary>
        /// Opens the screen for a station; a screen already showing results is left alone, and
        /// otherwise the old instance is destroyed and replaced.
        /// </summary>
        public static void Show(CraftingStation station, Player player, List<CauldronRecipeEntry> recipes)
        {
            if (_instance != null && _instance._finishing) return;
            if (_instance != null) Destroy(_instance.gameObject);
            _instance = new GameObject("CookingQTE_CauldronUI").AddComponent<CauldronUIController>();
            _instance.Init(station, player, recipes);
        }

        /// <summary>
        /// Claims the station, blocks player input, and builds canvas and menu; the game area is
        /// only built once a recipe is chosen.
        /// </summary>
        private void Init(CraftingStation station, Player player, List<CauldronRecipeEntry> recipes)
        {
            _station = station;
            _claim = NetSync.Claim(station);
            _player = player;
            _recipes = recipes;
            Safety.Block();
            _inputBlocked = true;

            BuildCanvas();
            BuildMenu();
        }

        /// <summary>Ziyafete katılanın ekranı: masanın önünde sıranı bekle, adımları kurucu açar.</summary>
        public static void ShowGuest(CraftingStation station, Player player, Player host)
        {
            // Unlike Show, this replaces an existing screen even while it is finishing.
            if (_instance != null) Destroy(_instance.gameObject);
            _instance = new GameObject("CookingQTE_CauldronUI").AddComponent<CauldronUIController>();
            _instance.InitGuest(station, player, host);
        }

        /// <summary>
        /// Guest setup: no station claim and no menu, just a waiting label, a join request to the
        /// host, and the guest coroutine, with errors routed to Fail.
        /// </summary>
        private void InitGuest(CraftingStation station, Player player, Player host)
        {
            _station = station;
            _player = player;
            _feast = true;
            _feastGuest = true;
            _feastHostId = host.GetPlayerID();
            Safety.Block();
            _inputBlocked = true;
            BuildCanvas();
            _feastWait = UIFactory.CreateText(_canvasRoot.transform, "", 30, TextAnchor.MiddleCenter,
                Color.white, new Vector2(0f, 120f), new Vector2(1000f, 120f));
            FeastNet.GuestJoin(_feastHostId);
            StartCoroutine(Safety.Guard(RunFeastGuest(host.GetPlayerName()), Fail));
        }

        /// <summary>
        /// Guest waiting label; destroyed when the plan arrives or by CleanupFeast on close.
        /// </summary>
        private Text _feastWait;
        /// <summary>
        /// Longest time in seconds a guest waits in the lobby state for the host to publish a plan.
        /// </summary>
        private const float GuestWaitMax = 600f;
        /// <summary>
        /// Combined wins captured by FinishFeast and used by FeastResult to size the portion count.
        /// </summary>
        private int _feastFinalWins;

        /// <summary>
        /// Guest flow: wait for the plan, rebuild its own steps from ingredient names, play them,
        /// report, then wait for the host's final state.
        /// </summary>
        private IEnumerator RunFeastGuest(string hostName)
        {
            // plan gelene kadar bekler
            float t = 0f;
            // Polls every frame while the host is still in Lobby, up to GuestWaitMax seconds.
            while (FeastNet.HostStateOf(_feastHostId) == FeastNet.StateLobby && t < GuestWaitMax)
            {
                t += Time.deltaTime;
                _feastWait.text = L.T("cauldronfeast.joined_s_feast_waiting", hostName, Safety.CancelLabel);
                yield return null;
            }
            // Plan and item name are read after the wait; the recipe is found by matching the item
            // prefab name in ObjectDB.
            var plan = FeastNet.ParsePlan(FeastNet.HostPlanOf(_feastHostId));
            string itemName = FeastNet.HostItemOf(_feastHostId);
            Recipe recipe = null;
            if (ObjectDB.instance != null)
                foreach (Recipe r in ObjectDB.instance.m_recipes)
                    if (r != null && r.m_item != null && r.m_item.gameObject.name == itemName) { recipe = r; break; }
            // Joining needs the host in Playing, an entry for this player in the plan, and a found
            // recipe; otherwise a message shows for 1.5 s and the screen closes.
            if (FeastNet.HostStateOf(_feastHostId) != FeastNet.StatePlaying || !plan.ContainsKey(FeastNet.MyId) || recipe == null)
            {
                _feastWait.text = L.T("cauldronfeast.couldn_t_join_feast");
                yield return new WaitForSeconds(1.5f);
                Close();
                yield break;
            }
            _feastRecipe = recipe;
            _recipe = recipe;
            _steps = new List<CauldronStepDef>();
            // Plan names that match no recipe resource are skipped, so a guest may play fewer
            // games than it was assigned.
            foreach (string name in plan[FeastNet.MyId])
            {
                ItemDrop item = null;
                foreach (Piece.Requirement req in recipe.m_resources)
                    if (req.m_resItem != null && req.m_resItem.gameObject.name == name) { item = req.m_resItem; break; }
                if (item == null) continue;
                var def = new CauldronStepDef
                {
                    Label = Localization.instance.Localize(item.m_itemData.m_shared.m_name),
                    Icon = UIFactory.GetItemIcon(item),
                    Ingredient = item,
                };
                // Prepare's result is ignored here; the host already chose these ingredients as
                // playable.
                FeastMode.ApplyOverride(recipe, def);
                FeastMode.Prepare(def);
                _steps.Add(def);
            }
            // Peers are all other plan members, host included, so shared mistakes and wins add up
            // the whole table.
            _feastPeers.Clear();
            foreach (var kv in plan) if (kv.Key != FeastNet.MyId) _feastPeers.Add(kv.Key);
            Log.Info("[ChefsKiss] Ziyafet ağ (katılan): " + _steps.Count + " oyun, kurucu " + hostName);

            UnityEngine.Object.Destroy(_feastWait.gameObject);
            _feastWait = null;
            string title = "<b><color=#FFA13C>" + CauldronRecipes.DisplayName(recipe) + "</color></b>";
            // The game area is built only now, after the waiting label is gone, followed by the
            // feast camera and zeroed pips.
            Tier.BeginRecipe(recipe);
            BuildGameArea();
            StartFeastView();
            SetFeastMistakes(0);
            // Stops early on the shared mistake limit or when the host reports failure.
            for (int r = 0; r < _steps.Count; r++)
            {
                yield return PlayFeastGame(title, r);
                if (SharedMistakes(false) >= FeastMode.FailMistakes || HostFailed) break;
            }
            // kendi sonucunu gönderir, kurucunun tabağı tamamlamasını bekler
            FeastNet.WriteMine(_feastPlayed, _feastScore, _feastWins, _feastMistakes, 0, true);
            // Marks the guest as finishing, so cancel no longer triggers an exit while it waits
            // for the host.
            _finishing = true;
            if (_studio != null) _studio.Hide();
            SetActiveStrip(-1);
            t = 0f;
            // Waits up to 240 s while the host stays in Playing; Done shows success, while Failed
            // or a timeout shows failure.
            int gate = FeastNet.HostStateOf(_feastHostId);
            while (gate == FeastNet.StatePlaying && t < 240f)
            {
                t += Time.deltaTime;
                _statusText.color = Color.white;
                _statusText.text = L.T("cauldronfeast.host_finishing", hostName);
                SetFeastMistakes(SharedMistakes(false));
                if (_feastMarks != null) _feastMarks.Tick(Time.deltaTime);
                yield return null;
                gate = FeastNet.HostStateOf(_feastHostId);
            }
            // The guest screen only reports the result; item consumption and the dish are handled
            // in the host's FeastResult.
            bool ok = gate == FeastNet.StateDone;
            _statusText.text = ok ? L.T("cauldronfeast.feast_ready") : L.T("cauldronfeast.feast_failed");
            yield return new WaitForSeconds(2f);
            Close();
        }

        /// <summary>
        /// Builds the feast header: a finisher label for the sprinkle, otherwise "game i/n" (index
        /// 1 of 5 shows 2/5), plus shared portions won over FeastGames.
        /// </summary>
        private void FeastHeader(string title, int round, int mistakes = -1)
        {
            if (mistakes < 0) mistakes = SharedMistakes(false);
            string game = round >= 0 && round < _steps.Count
                && CauldronRecipes.GetMechanic(_steps[round]) == MechanicType.FeastSprinkle
                ? L.T("cauldronfeast.finisher_2") : L.T("cauldronfeast.game", (round + 1) + "/" + _steps.Count);
            _headerText.text = title + "  <color=#B0B0B0>" + L.T("cauldronfeast.portion_2", game, TotalWins + "/" + FeastGames) + "</color>";
            SetFeastMistakes(mistakes);
        }

        /// <summary>
        /// Resets scene visibility before each feast game: studio hidden, cauldron shown without
        /// decor, workbench and mortar hidden.
        /// </summary>
        private void PrepareSceneForFeast()
        {
            if (_studio != null) _studio.Hide();
            if (_cauldronScene != null) { _cauldronScene.SetVisible(true); _cauldronScene.SetDecorVisible(false); }
            if (_butcherScene != null) _butcherScene.SetVisible(false);
            if (_mortarScene != null) _mortarScene.SetVisible(false);
        }

        /// <summary>
        /// If the chosen mechanic throws while being built, the scenes are reset and a bar fallback
        /// is built in its place.
        /// </summary>
        private IMinigameStep MakeFeastStep(CauldronStepDef def)
        {
            try
            {
                IMinigameStep step = CreateStep(def);
                step.Build(_stepRoot.transform);
                return step;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Ziyafet adımı kurulamadı (" + def.Label + "), yedek bar: " + e.Message);
                PrepareSceneForFeast();
                IMinigameStep step = FallbackStep(def);
                step.Build(_stepRoot.transform);
                return step;
            }
        }

        /// <summary>
        /// Turns shared results into an outcome; pct is TotalScore over FeastGames, for example
        /// scores 0.8+0.6+0.9+0.4+1.0 = 3.7 over 5 gives 0.74.
        /// </summary>
        private IEnumerator FinishFeast()
        {
            _finishing = true;
            LetGo();
            int mistakes = SharedMistakes(false);
            int wins = TotalWins;
            float pct = Mathf.Clamp01(TotalScore / FeastGames);
            CauldronOutcome outcome = CauldronRecipes.EvaluateOutcome(pct);
            // At the mistake limit the feast is a refund regardless of score.
            if (mistakes >= FeastMode.FailMistakes) outcome = CauldronOutcome.Refund;
            else
            {
                // At GoodCapMistakes a Perfect becomes Good, and a feast that did not fail is
                // lifted from Lost or Refund to Good.
                if (mistakes >= FeastMode.GoodCapMistakes && outcome == CauldronOutcome.Perfect) outcome = CauldronOutcome.Good;
                if (outcome == CauldronOutcome.Lost || outcome == CauldronOutcome.Refund) outcome = CauldronOutcome.Good;
                // Hiç porsiyon kazanılmadıysa malzemeler iade edilir.
                if (wins == 0) outcome = CauldronOutcome.Refund;
            }
            // The win count is stored for FeastResult, which sizes the portions placed on the
            // table.
            _feastFinalWins = wins;
            yield return FeastResult(pct, outcome, mistakes >= FeastMode.FailMistakes);
        }

        /// <summary>
        /// Shows the summary card, then consumes one ingredient set and places portions, or shows a
        /// refund; failed only changes the refund text.
        /// </summary>
        private IEnumerator FeastResult(float pct, CauldronOutcome outcome, bool failed = false)
        {
            _finishing = true;
            _statusText.text = "";
            if (_feastMarks != null) _feastMarks.SetVisible(false);
            if (_studio != null) _studio.Hide();
            SetActiveStrip(-1);
            // Each feast game scores 0..1, so the card shows the games' scores over their count.
            _points = TotalScore; _maxPoints = FeastGames;
            // The card's points line reads summed game scores over the game count, for example
            // 3.7/5.
            ShowSummary(pct, outcome);
            yield return new WaitForSeconds(SummaryTime);
            if (_studio != null) _studio.Hide();
            _gameRoot.SetActive(false);
            // If the player has left during the summary, nothing is consumed or given.
            if (PlayerAnim.Gone(_player)) { Close(); yield break; }
            ItemDrop product = _feastRecipe.m_item;
            Sprite icon = UIFactory.GetItemIcon(product);
            string dish = CauldronRecipes.DisplayName(_feastRecipe);

            // Refund costs nothing; the next branch also stops if the ingredients are no longer
            // there.
            if (outcome == CauldronOutcome.Refund)
            {
                ResultShowcase.Show(icon, failed ? L.T("cauldronfeast.feast_failed_ingredients_refunded") : L.T("menu.ingredients_refunded"),
                    ShowcaseTier.Refund, new Color(1f, 1f, 1f, 0.5f));
            }
            else if (!CauldronRecipes.HasIngredients(_player, _feastRecipe, 1))
            {
                _player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                ResultShowcase.Show(icon, L.T("menu.out_ingredients"), ShowcaseTier.Refund, new Color(1f, 1f, 1f, 0.5f));
            }
            else
            {
                // One ingredient set is consumed unless a no-cost mode is active; a Perfect can
                // then return part of it through mastery.
                bool perfect = outcome == CauldronOutcome.Perfect;
                if (!Easy.NoCost && !_player.NoCostCheat())
                    _player.ConsumeResources(_feastRecipe.m_resources, 1);
                Biome biome = Biomes.OfRecipe(_feastRecipe, null);
                if (perfect && !Easy.NoCost && !_player.NoCostCheat() && Mastery.HalfBack(biome))
                {
                    var cost = new List<KeyValuePair<ItemDrop, int>>();
                    foreach (Piece.Requirement req in _feastRecipe.m_resources)
                        if (req != null && req.m_resItem != null && req.GetAmount(1) > 0)
                            cost.Add(new KeyValuePair<ItemDrop, int>(req.m_resItem, req.GetAmount(1)));
                    Mastery.GiveHalfBack(_player, biome, cost);
                }
                // Stacks default to 10 without a table; the amount is stacks times wins over
                // games, at least 1, plus 1 for Perfect: 10 * 3/5 = 6, or 7 if Perfect.
                int stacks = _feastTable != null ? _feastTable.MaxStacks : 10;
                int amount = Mathf.Max(1, Mathf.RoundToInt(stacks * _feastFinalWins / (float)FeastGames)) + (perfect ? 1 : 0);
                // If the table cannot take the portions, one item goes to the inventory instead,
                // and a Perfect is queued as a pending kiss for that item.
                bool placed = _feastTable != null && _feastTable.PlaceReal(_player, amount, perfect);
                if (!placed)
                {
                    _player.GetInventory().AddItem(product.gameObject.name, 1, 1, 0,
                        _player.GetPlayerID(), _player.GetPlayerName(), new Vector2i(-1, -1), false, false, true);
                    if (perfect) FeastMode.AddPendingKiss(product.gameObject.name);
                }
                // Craft-done effects play at the table, or at the player when there is no table.
                if (_station != null)
                    _station.m_craftItemDoneEffects.Create(
                        _feastTable != null ? _feastTable.Position : _player.transform.position,
                        Quaternion.identity);
                if (perfect)
                {
                    if (_feastTable != null) _feastTable.Sparkle();
                    ResultShowcase.Show(icon, L.T("cauldronfeast.result", dish, amount), ShowcaseTier.Perfect);
                    Mastery.OnCooked(Biomes.OfRecipe(_feastRecipe, null), icon, perfect: true);
                }
                else ResultShowcase.Show(icon, L.T("cauldronfeast.result", dish, amount), ShowcaseTier.Good);
                // Every produced feast counts as one craft in the player's stats.
                Game.instance.GetPlayerProfile().IncrementStat(PlayerStatType.Crafts);
            }
            yield return new WaitForSeconds(1.6f);
            Close();
        }

        /// <summary>Ziyafetten çıkış: katılan yalnız kapatır, kurucu ziyafeti başarısız sayar
        /// ve başladıysa malzemeleri iade eder.</summary>
        private void FeastCancel()
        {
            // A guest simply leaves; the host marks the networked feast failed so guests stop,
            // then tears down the running step.
            if (_feastGuest) { Close(); return; }
            if (_feastPeers.Count > 0) FeastNet.HostState(FeastNet.StateFailed);
            StopAllCoroutines();
            if (_countdown != null) _countdown.Hide();
            if (_activeStep != null) { _activeStep.Dispose(); _activeStep = null; }
            // Before the first game has started, the host just closes; afterwards the refund
            // result screen runs.
            if (!_started) { Close(); return; }
            StartCoroutine(Safety.Guard(FeastResult(0f, CauldronOutcome.Refund), Fail));
        }


        // MENÜ HAZIRLAMA

        public const int MenuMax = 3;

        /// <summary>Menü ustalığı açık ve istasyon mini oyunlu bir istasyonsa menü sekmesi gösterilir.</summary>
        public static bool MenuAvailable(CraftingStation station)
        {
            // The menu tab needs the Menu perk and a station that has minigames.
            return GeneralMastery.Unlocked(GeneralPerk.Menu) && CauldronRecipes.IsMinigameStation(station);
        }

        /// <summary>
        /// Menu mode always runs with _only null, so one-ingredient recipes are excluded along with
        /// test and feast recipes.
        /// </summary>
        private bool MenuAllowed(Recipe r)
        {
            return r != null && !CauldronRecipes.IsTestRecipe(r) && !FeastMode.IsFeastRecipe(r) && !r.m_requireOnlyOneIngredient;
        }

        /// <summary>
        /// Adds a tab to the crafting menu that FillMenuPage and FillMenuRow draw; its add action
        /// maps the entry's Tag back to a recipe entry.
        /// </summary>
        private void BuildMenuPanel()
        {
            if (!MenuAvailable(_station) || _menu == null) return;
            _menu.AddMenuTab(L.T("menu.menu"), FillMenuPage, FillMenuRow,
                e => MenuAdd(e != null ? e.Tag as CauldronRecipeEntry : null),
                L.T("menu.add_menu"));
        }

        /// <summary>Menü sekmesini yeniden çizer.</summary>
        private void MenuRefresh()
        {
            // Redraws the menu tab so slot and portion changes show at once.
            if (_menu != null) _menu.RefreshExtraTab();
        }

        /// <summary>Menü sayfası: solda kaydırılabilir tarif listesi, sağda menü slotları ve başlatma düğmesi.</summary>
        private void FillMenuPage(RectTransform page)
        {
            // Minimum sizes keep the layout usable when the page rect is still small.
            const float minW = 360f;
            float w = Mathf.Max(minW, page.rect.width);
            const float minH = 300f;
            float h = Mathf.Max(minH, page.rect.height);
            // Splits the page into halves: the recipe list centred at -w/4 and the slots at +w/4;
            // w = 800 gives listW 376 with centres at -200 and 200.
            float listW = w / 2f - 24f;
            float rightX = -w / 4f;
            float slotsX = w / 4f;
            float top = h / 2f;

            UIFactory.CreateText(page, L.T(CauldronRecipes.IsPrepTable(_station) ? "menu.menu_up_recipes" : "menu.menu_up_recipes_stir", MenuMax),
                22, TextAnchor.MiddleLeft, UIFactory.ValheimOrange,
                new Vector2(0f, top - 24f), new Vector2(w - 30f, 32f));

            // Only menu-allowed recipes are listed; uncraftable ones stay in the list, only
            // greyed.
            var rows = new List<CauldronRecipeEntry>();
            if (_recipes != null)
                foreach (CauldronRecipeEntry e in _recipes)
                    if (MenuAllowed(e.Recipe)) rows.Add(e);

            float listTop = top - 48f;
            float listH = h - 48f - 14f;

            // RectMask2D clips the rows and ScrollRect scrolls the content vertically without
            // inertia.
            var view = new GameObject("MenuRecipeView", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            view.transform.SetParent(page, false);
            var list = (RectTransform)view.transform;
            list.sizeDelta = new Vector2(listW, listH);
            list.anchoredPosition = new Vector2(rightX, listTop - listH / 2f);
            view.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.25f);

            var rows_ = new GameObject("MenuRecipeRows", typeof(RectTransform));
            rows_.transform.SetParent(list, false);
            var cont = (RectTransform)rows_.transform;
            // Content is anchored to the top so rows grow downward; its height is at least the
            // view, and 10 rows need 10*44 + 6 = 446.
            cont.anchorMin = cont.anchorMax = new Vector2(0.5f, 1f);
            cont.pivot = new Vector2(0.5f, 1f);
            cont.anchoredPosition = Vector2.zero;
            cont.sizeDelta = new Vector2(listW, Mathf.Max(listH, rows.Count * MenuRowH + 6f));
            var scroll = view.GetComponent<ScrollRect>();
            scroll.content = cont;
            scroll.viewport = list;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            scroll.scrollSensitivity = 30f;

            for (int i = 0; i < rows.Count; i++)
            {
                CauldronRecipeEntry entry = rows[i];
                Button b = UIFactory.CreateListRow(cont, CauldronRecipes.DisplayName(entry.Recipe),
                    new Vector2(listW - 10f, MenuRowH - 4f), UIFactory.GetItemIcon(entry.Recipe.m_item));
                Transform row = b.transform;
                var rt = (RectTransform)row;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                // Row i is centred at -3 - i*44 - 22 from the content top.
                rt.anchoredPosition = new Vector2(0f, -3f - i * MenuRowH - MenuRowH / 2f);
                foreach (Text t in row.GetComponentsInChildren<Text>())
                {
                    t.fontSize = 17;
                    // Greyed rows still respond to clicks, and MenuAdd decides whether they may be
                    // added.
                    if (!entry.CanCraft) t.color = new Color(0.6f, 0.55f, 0.5f);
                }
                // Each lambda captures its own per-iteration entry, so every row adds its own
                // recipe.
                b.onClick.AddListener(() => MenuAdd(entry));
            }
            if (rows.Count == 0)
                UIFactory.CreateText(page, L.T("menu.no_recipes_can_be"), 16, TextAnchor.MiddleCenter,
                    new Color(0.6f, 0.55f, 0.5f), new Vector2(rightX, listTop - 40f), new Vector2(listW, 30f));

            for (int i = 0; i < MenuMax; i++)
            {
                // Slot i is centred 6 units below the list top plus i slot heights and gaps.
                float sy = listTop - 6f - i * (MenuSlotH + 8f) - MenuSlotH / 2f;
                GameObject slot = UIFactory.CreateImage(page, UIFactory.PanelColor, new Vector2(listW, MenuSlotH), new Vector2(slotsX, sy));
                UIFactory.StyleSlot(slot);
                if (i < _menuRecipes.Count)
                {
                    Recipe q = _menuRecipes[i];
                    UIFactory.CreateIcon(slot.transform, UIFactory.GetItemIcon(q.m_item),
                        new Vector2(42f, 42f), new Vector2(-listW / 2f + 30f, 0f)).raycastTarget = false;
                    UIFactory.CreateText(slot.transform, (i + 1) + ". " + CauldronRecipes.DisplayName(q), 17,
                        TextAnchor.MiddleLeft, Color.white, new Vector2(26f, 0f),
                        new Vector2(listW - 70f, 40f)).raycastTarget = false;
                    var rb = slot.AddComponent<Button>();
                    rb.targetGraphic = slot.GetComponent<Image>();
                    // A local copy of the index; the bounds check in the click handler guards
                    // against the list having shrunk since drawing.
                    int idx = i;
                    rb.onClick.AddListener(() => { if (idx < _menuRecipes.Count) _menuRecipes.RemoveAt(idx); Sfx.Play(SfxKind.Miss, 0.3f, 0.08f); MenuRefresh(); });
                }
                else
                    UIFactory.CreateText(slot.transform, L.T("menu.empty"), 16, TextAnchor.MiddleCenter,
                        new Color(0.55f, 0.5f, 0.45f), Vector2.zero, new Vector2(listW - 20f, 40f)).raycastTarget = false;
            }

            // The start button sits under the last slot and is disabled while the menu is empty;
            // exceptions from MenuStart are routed to Fail.
            float afterSlots = listTop - 6f - MenuMax * (MenuSlotH + 8f);
            Button hazirla = UIFactory.CreateButton(page, L.T(CauldronRecipes.IsPrepTable(_station) ? "menu.prepare_menu" : "menu.cook_menu"),
                new Vector2(slotsX, afterSlots - 30f), new Vector2(listW, 44f));
            hazirla.interactable = _menuRecipes.Count > 0;
            hazirla.onClick.AddListener(() => { try { MenuStart(); } catch (Exception ex) { Fail(ex); } });
            foreach (Text t in hazirla.GetComponentsInChildren<Text>())
            {
                t.alignment = TextAnchor.MiddleCenter;
                RectTransform tr = (RectTransform)t.transform;
                tr.offsetMin = Vector2.zero;
                tr.offsetMax = Vector2.zero;
            }
            string hint = L.T(_menuRecipes.Count == 0 ? "menu.click_recipe_left_adds" : "menu.click_slot_removes_from");
            UIFactory.CreateText(page, hint, 14, TextAnchor.MiddleCenter, new Color(0.75f, 0.7f, 0.6f),
                new Vector2(slotsX, afterSlots - 74f), new Vector2(listW, 40f));
        }

        /// <summary>Menüde seçilen porsiyon çarpanı.</summary>
        private int MenuMult
        {
            // Clamped between 1 and PortionMax, so a stale _menuMult cannot exceed the configured
            // limit.
            get { return Mathf.Clamp(_menuMult, 1, Plugin.PortionMax); }
        }

        /// <summary>Tarif listesinin altındaki menü satırı: porsiyon düğmesi, ilk üç slot ve başlatma düğmesi.</summary>
        private void FillMenuRow(RectTransform row, List<RectTransform> slots)
        {
            // Uses up to MenuMax of the row's slots, and at least one when the row has any.
            int n = slots.Count;
            int cap = Mathf.Min(MenuMax, Mathf.Max(1, n));

            // Porsiyon düğmesi ilk slotun soluna konur.
            if (n > 0 && GeneralMastery.Unlocked(GeneralPerk.Double))
            {
                // The portion button is placed one slot pitch left of the first slot; the pitch is
                // the gap between slot centres, or width + 4 with one slot.
                RectTransform dish = slots[0];
                float pitch = n > 1 ? slots[1].anchoredPosition.x - dish.anchoredPosition.x
                    : dish.sizeDelta.x + 4f;
                Button pb = UIFactory.CreateButton(row, "x" + MenuMult,
                    dish.anchoredPosition - new Vector2(pitch, 0f), dish.sizeDelta);
                foreach (Text t in pb.GetComponentsInChildren<Text>())
                {
                    t.alignment = TextAnchor.MiddleCenter;
                    t.fontSize = 22;
                    t.color = MenuMult > 1 ? UIFactory.ValheimOrange : Color.white;
                    RectTransform tr = t.rectTransform;
                    tr.offsetMin = Vector2.zero;
                    tr.offsetMax = Vector2.zero;
                }
                pb.onClick.AddListener(() =>
                {
                    // Cycles through 1..PortionMax and wraps; with a maximum of 3: 1, 2, 3, 1.
                    _menuMult = MenuMult >= Plugin.PortionMax ? 1 : MenuMult + 1;
                    Sfx.Play(SfxKind.Pop, 0.35f, 0.08f);
                    MenuRefresh();
                });
            }
            else _menuMult = 1;

            // Filled slots show icon and name and remove their recipe on click; empty ones show
            // their slot number.
            for (int i = 0; i < cap && i < n; i++)
            {
                RectTransform c = slots[i];
                GameObject slot = UIFactory.CreateImage(c, UIFactory.PanelColor, c.sizeDelta, Vector2.zero);
                UIFactory.StyleSlot(slot);
                float h = c.sizeDelta.y;
                if (i < _menuRecipes.Count)
                {
                    Recipe q = _menuRecipes[i];
                    UIFactory.CreateIcon(slot.transform, UIFactory.GetItemIcon(q.m_item),
                        new Vector2(h * 0.62f, h * 0.62f), new Vector2(0f, -h * 0.06f)).raycastTarget = false;
                    UIFactory.CreateText(slot.transform, CauldronRecipes.DisplayName(q), 11, TextAnchor.UpperCenter,
                        Color.white, new Vector2(0f, h * 0.36f), new Vector2(c.sizeDelta.x + 6f, 16f)).raycastTarget = false;
                    Button rb = slot.AddComponent<Button>();
                    rb.targetGraphic = slot.GetComponent<Image>();
                    int idx = i;
                    rb.onClick.AddListener(() => { if (idx < _menuRecipes.Count) _menuRecipes.RemoveAt(idx); Sfx.Play(SfxKind.Miss, 0.3f, 0.08f); MenuRefresh(); });
                    // The red mark checks each recipe alone for MenuMult portions; the combined
                    // need is checked by MenuHasIngredients at start.
                    if (!_player.NoCostCheat() && !Easy.NoCost && !CauldronRecipes.HasIngredients(_player, q, MenuMult))
                    {
                        Text miss = UIFactory.CreateText(slot.transform, "!", 22, TextAnchor.MiddleCenter,
                            new Color(1f, 0.35f, 0.3f), new Vector2(c.sizeDelta.x / 2f - 9f, -h / 2f + 12f),
                            new Vector2(18f, 24f));
                        miss.fontStyle = FontStyle.Bold;
                        miss.raycastTarget = false;
                    }
                }
                else
                    UIFactory.CreateText(slot.transform, (i + 1).ToString(), 18, TextAnchor.MiddleCenter,
                        new Color(0.55f, 0.5f, 0.45f, 0.6f), Vector2.zero, c.sizeDelta).raycastTarget = false;
            }

            // Başlatma düğmesi kalan slotların yerini kaplar; slot kalmadıysa satırın sağına konur.
            Rect portRect;
            // The start button covers the unused slots cap..n-1; with five slots and cap 3 it
            // spans slots 3 and 4.
            if (n > cap)
            {
                RectTransform first = slots[cap], last = slots[n - 1];
                float x0 = first.anchoredPosition.x - first.sizeDelta.x / 2f;
                float x1 = last.anchoredPosition.x + last.sizeDelta.x / 2f;
                portRect = Rect.MinMaxRect(x0, first.anchoredPosition.y - first.sizeDelta.y / 2f,
                    x1, first.anchoredPosition.y + first.sizeDelta.y / 2f);
            }
            else
            {
                // With no spare slots the button goes to the right of the row, twice the row
                // height wide.
                float h = row.sizeDelta.y;
                portRect = new Rect(row.sizeDelta.x / 2f + 8f, -h / 2f, h * 2f, h);
            }

            Button hazirla = UIFactory.CreateButton(row, L.T(CauldronRecipes.IsPrepTable(_station) ? "menu.prepare" : "menu.cook"),
                portRect.center, portRect.size);
            hazirla.interactable = _menuRecipes.Count > 0;
            hazirla.onClick.AddListener(() => { try { MenuStart(); } catch (Exception ex) { Fail(ex); } });
            foreach (Text t in hazirla.GetComponentsInChildren<Text>())
            {
                t.alignment = TextAnchor.MiddleCenter;
                t.fontSize = 20;
                RectTransform tr = (RectTransform)t.transform;
                tr.offsetMin = Vector2.zero;
                tr.offsetMax = Vector2.zero;
            }
        }

        /// <summary>
        /// Checks in order: full menu, recipe allowed, station level, duplicate; each failure shows
        /// a centre message.
        /// </summary>
        private void MenuAdd(CauldronRecipeEntry entry)
        {
            if (entry == null) return;
            if (_menuRecipes.Count >= MenuMax)
            { _player.Message(MessageHud.MessageType.Center, L.T("menu.menu_full_up", MenuMax)); return; }
            if (!MenuAllowed(entry.Recipe))
            { _player.Message(MessageHud.MessageType.Center, L.T("menu.this_recipe_can_t")); return; }
            if (!entry.LevelOk)
            {
                _player.Message(MessageHud.MessageType.Center,
                    L.T("menu.level_too_low_required",
                        L.Game(CauldronRecipes.IsPrepTable(_station) ? "$piece_preptable" : "$piece_cauldron"),
                        entry.RequiredLevel));
                return;
            }
            if (_menuRecipes.Contains(entry.Recipe))
            { _player.Message(MessageHud.MessageType.Center, L.T("menu.this_recipe_already_menu")); return; }
            _menuRecipes.Add(entry.Recipe);
            Sfx.Play(SfxKind.Pop, 0.4f, 0.08f);
            MenuRefresh();
        }

        /// <summary>
        /// Sums every menu recipe's requirements times MenuMult, so shared items are checked
        /// together; two recipes needing 2 of one item at x2 need 8.
        /// </summary>
        private bool MenuHasIngredients()
        {
            if (_player.NoCostCheat() || Easy.NoCost) return true;
            var need = new Dictionary<ItemDrop, int>();
            foreach (Recipe r in _menuRecipes)
                foreach (Piece.Requirement req in r.m_resources)
                    if (req != null && req.m_resItem != null)
                    { int have; need.TryGetValue(req.m_resItem, out have); need[req.m_resItem] = have + req.GetAmount(1) * MenuMult; }
            foreach (KeyValuePair<ItemDrop, int> kv in need)
                if (kv.Value > 0 && !IngredientSource.Has(_player, kv.Key, kv.Value)) return false;
            return true;
        }

        /// <summary>
        /// Validates the menu, builds one combined step list, and starts RunSteps in menu mode.
        /// </summary>
        private void MenuStart()
        {
            if (_menuRecipes.Count == 0)
            { _player.Message(MessageHud.MessageType.Center, L.T("menu.menu_empty")); return; }
            if (!MenuHasIngredients())
            { _player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return; }
            // Each recipe needs inventory room for twice its output amount times the multiplier,
            // checked one recipe at a time.
            foreach (Recipe rr in _menuRecipes)
                if (!_player.GetInventory().CanAddItem(rr.m_item.gameObject, rr.m_amount * 2 * MenuMult))
                { _player.Message(MessageHud.MessageType.Center, "$inventory_full"); return; }
            _menuMode = true;
            // Without the Double perk the multiplier is forced to 1, whatever the menu shows.
            _mult = GeneralMastery.Unlocked(GeneralPerk.Double) ? MenuMult : 1;
            _only = null;

            int n = _menuRecipes.Count;
            // Per-recipe point sums, maxima and started flags, indexed like _menuRecipes.
            _rPts = new float[n];
            _rMax = new float[n];
            _rStarted = new bool[n];
            _steps = new List<CauldronStepDef>();
            _stepRecipe.Clear();
            CauldronStepDef finish = null;
            // Steps are appended recipe by recipe, and _stepRecipe records each step's recipe
            // index in parallel.
            for (int k = 0; k < n; k++)
            {
                foreach (CauldronStepDef s in CauldronRecipes.BuildSteps(_menuRecipes[k], _station, null))
                {
                    // Finishing steps are pulled out of every recipe; only the last one found is
                    // kept.
                    if (s.IsFinishing) { finish = s; continue; }
                    _steps.Add(s);
                    _stepRecipe.Add(k);
                }
            }
            // Bitirici adım bir kez, en sonda bütün menü için oynanır.
            if (finish != null)
            {
                // The kept finisher runs once at the end with index -1, which MenuAddPoints
                // spreads over every started recipe.
                finish.Label = L.T("step.stir_menu");
                _steps.Add(finish);
                _stepRecipe.Add(-1);
            }
            // _menuBlock = -1 makes MenuBeginStep switch to the first recipe on step 0.
            _recipe = _menuRecipes[0];
            _menuBlock = -1;
            Tier.BeginRecipe(_recipe);
            // The crafting menu is torn down before the game area is built on the same canvas.
            if (_menuPanel != null) Destroy(_menuPanel);
            _menuPanel = null;
            if (_menu != null) _menu.Destroy();
            _menu = null;
            Log.Info("[ChefsKiss] Menü hazırlama: " + n + " tarif, " + _steps.Count + " adım");
            BuildGameArea();
            StartWorldView();
            // Steps run inside Safety.Guard, so an exception closes the screen through Fail.
            StartCoroutine(Safety.Guard(RunSteps(), Fail));
        }

        /// <summary>
        /// Row and slot heights of the menu tab page.
        /// </summary>
        private const float MenuRowH = 44f;
        private const float MenuSlotH = 54f;
        private bool _menuMode;
        private int _menuMult = 1;
        private readonly List<Recipe> _menuRecipes = new List<Recipe>();
        /// <summary>
        /// Parallel to _steps: the recipe index of each step, or -1 for the shared finisher.
        /// </summary>
        private readonly List<int> _stepRecipe = new List<int>();
        /// <summary>
        /// Per-recipe accumulators, filled by MenuAddPoints and read by MenuDishOk and
        /// MenuFinishRoutine.
        /// </summary>
        private float[] _rPts, _rMax; private bool[] _rStarted;
        private GameObject _menuPanel;
        /// <summary>
        /// Index of the recipe that Tier was last started for; -1 before the first step.
        /// </summary>
        private int _menuBlock = -1;

        /// <summary>Adımın tarifi değiştiyse o tarife geçer; adımın menü başlığını döndürür.</summary>
        private string MenuBeginStep(int i)
        {
            // Indexes outside _stepRecipe count as the finisher; a new recipe index switches
            // _recipe and restarts Tier for it.
            int k = i < _stepRecipe.Count ? _stepRecipe[i] : -1;
            if (k >= 0 && k != _menuBlock)
            { _menuBlock = k; _recipe = _menuRecipes[k]; Tier.BeginRecipe(_recipe); }
            // Marks the recipe as started, so it gets a result and a share of finisher points.
            if (k >= 0) _rStarted[k] = true;
            return k < 0 ? L.T("menu.menu_stir_everything")
                : L.T("menu.menu_2", k + 1, _menuRecipes.Count, CauldronRecipes.DisplayName(_menuRecipes[k]));
        }

        /// <summary>Adım puanı kendi sırasındaki yemeğe gider; bitirici (-1) başlamış bütün yemeklere.</summary>
        private void MenuAddPoints(int i, float pts, float max)
        {
            // Outside menu mode the totals are already kept in _points/_maxPoints.
            if (!_menuMode || _rPts == null) return;
            int k = i >= 0 && i < _stepRecipe.Count ? _stepRecipe[i] : -1;
            if (k >= 0) { _rPts[k] += pts; _rMax[k] += max; return; }
            // Finisher points go to every started recipe; 8/10 with two started recipes adds 8/10
            // to each.
            for (int t = 0; t < _rPts.Length; t++)
                if (_rStarted[t]) { _rPts[t] += pts; _rMax[t] += max; }
        }

        /// <summary>
        /// Predicts the outcome if this step's points were added: per recipe in menu mode, run-wide
        /// otherwise; 6/10 so far plus 3/5 gives 9/15 = 0.6.
        /// </summary>
        private bool MenuDishOk(int i, float pts, float max)
        {
            float sum = _points, mx = _maxPoints;
            if (_menuMode && _rPts != null && i >= 0 && i < _stepRecipe.Count && _stepRecipe[i] >= 0)
            { sum = _rPts[_stepRecipe[i]]; mx = _rMax[_stepRecipe[i]]; }
            sum += Mathf.Max(0f, pts);
            mx += Mathf.Max(0f, max);
            // True when the predicted outcome sorts at or before Good in the enum; with no maximum
            // the ratio counts as 1.
            return CauldronRecipes.EvaluateOutcome(mx > 0f ? sum / mx : 1f) <= CauldronOutcome.Good;
        }

        /// <summary>Menüde yalnız aynı tarifin önceki adımları dizilir.</summary>
        private List<CauldronStepDef> MenuAssembleOrder(int index)
        {
            // Outside menu mode, every earlier step feeds assembly; in menu mode only earlier
            // steps of the same recipe do.
            if (!_menuMode || index < 0 || index >= _stepRecipe.Count) return CauldronRecipes.GetAssembleItems(_steps, index);
            int k = _stepRecipe[index];
            var mine = new List<CauldronStepDef>();
            // With _stepRecipe [0,0,1,1,-1] and index 3, only step 2 is passed on; the finisher
            // matches only earlier -1 steps, of which there are none.
            for (int s = 0; s < index; s++) if (_stepRecipe[s] == k) mine.Add(_steps[s]);
            return CauldronRecipes.GetAssembleItems(mine, mine.Count);
        }

        /// <summary>
        /// Resolves each started recipe in order, with a showcase and ApplyOutcome for each, then
        /// asks MenuReturn to reopen the menu and closes.
        /// </summary>
        private IEnumerator MenuFinishRoutine()
        {
            _finishing = true;
            LetGo();
            _statusText.text = "";
            if (_studio != null) _studio.Hide();
            SetActiveStrip(-1);
            _gameRoot.SetActive(false);
            var skip = new ResultSkip();

            // Recipes never reached (after an exit, say) are skipped, with nothing consumed or
            // produced.
            for (int k = 0; k < _menuRecipes.Count; k++)
            {
                if (!_rStarted[k]) continue;
                _recipe = _menuRecipes[k];
                Tier.BeginRecipe(_recipe);
                // A recipe with no recorded maximum scores 0.
                CauldronOutcome outcome = CauldronRecipes.EvaluateOutcome(_rMax[k] > 0f ? _rPts[k] / _rMax[k] : 0f);
                Biome biome = Biomes.OfRecipe(_recipe, null);
                // Lost may be saved by the NoBurn mastery, and Perfect may earn HalfBack; both are
                // judged against this recipe's biome.
                bool saved = outcome == CauldronOutcome.Lost && Mastery.NoBurn(biome);
                bool halfBack = outcome == CauldronOutcome.Perfect && Mastery.HalfBack(biome);
                Sprite icon = UIFactory.GetItemIcon(_recipe.m_item);
                // Checked per recipe at result time, after earlier recipes may already have used
                // shared items.
                if (outcome != CauldronOutcome.Refund && !Easy.NoCost && !_player.NoCostCheat()
                    && !CauldronRecipes.HasIngredients(_player, _recipe, _mult))
                {
                    ResultShowcase.Show(icon, L.T("menu.out_ingredients"),
                        ShowcaseTier.Refund, new Color(1f, 1f, 1f, 0.5f));
                    yield return skip.Wait(1.4f);
                    continue;
                }
                switch (outcome)
                {
                    case CauldronOutcome.Perfect:
                        ResultShowcase.Show(_recipe.m_item, CauldronRecipes.KissAmount(_recipe.m_amount * _mult, _mult), ShowcaseTier.Perfect);
                        break;
                    case CauldronOutcome.Good:
                        ResultShowcase.Show(_recipe.m_item, _recipe.m_amount * _mult, ShowcaseTier.Good);
                        break;
                    case CauldronOutcome.Refund:
                        ResultShowcase.Show(icon, L.T("menu.ingredients_refunded"), ShowcaseTier.Refund, new Color(1f, 1f, 1f, 0.5f));
                        break;
                    default:
                        if (saved) ResultShowcase.Show(icon, L.T("menu.half_refunded", Mastery.Reward1Name), ShowcaseTier.Refund, new Color(1f, 1f, 1f, 0.5f));
                        else ResultShowcase.Show(icon, L.T("menu.dish_burned"), ShowcaseTier.Burnt, new Color(0.35f, 0.35f, 0.35f, 1f));
                        break;
                }
                if (PlayerAnim.Gone(_player)) { Close(); yield break; }
                // Mastery rewards follow only when ApplyOutcome reports success.
                if (CauldronRecipes.ApplyOutcome(_station, _player, _recipe, outcome, null, _mult))
                {
                    if (saved) Mastery.TellSaved(biome);
                    if (halfBack || saved)
                    {
                        // Passes full amounts times the multiplier; GiveHalfBack decides what is
                        // returned.
                        var half = new List<KeyValuePair<ItemDrop, int>>();
                        foreach (Piece.Requirement req in _recipe.m_resources)
                            if (req != null && req.m_resItem != null) half.Add(new KeyValuePair<ItemDrop, int>(req.m_resItem, req.GetAmount(1) * _mult));
                        Mastery.GiveHalfBack(_player, biome, half);
                    }
                    if (outcome == CauldronOutcome.Perfect) Mastery.OnCooked(biome, icon, perfect: true);
                }
                yield return skip.Wait(1.5f);
            }
            yield return skip.Wait(0.4f);
            // A null item asks MenuReturn to reopen without a last-cooked recipe.
            MenuReturn.Request(_station, _player, null);
            Close();
        }

        /// <summary>
        /// Overlay canvas at sort order 500; the scaler matches a 1920x1080 reference, so every
        /// layout number here is in reference pixels.
        /// </summary>
        private void BuildCanvas()
        {
            _canvasRoot = new GameObject("Canvas", typeof(RectTransform));
            _canvasRoot.transform.SetParent(transform, false);
            Canvas canvas = _canvasRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 500;
            CanvasScaler scaler = _canvasRoot.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            _canvasRoot.AddComponent<GraphicRaycaster>();

            // An EventSystem is created only if none exists; as a child it is destroyed with this
            // screen.
            if (EventSystem.current == null)
            {
                GameObject esObj = new GameObject("CookingQTE_EventSystem");
                esObj.transform.SetParent(transform, false);
                esObj.AddComponent<EventSystem>();
                esObj.AddComponent<StandaloneInputModule>();
            }
        }

        /// <summary>
        /// Turns each recipe entry into a crafting-menu entry with batch limit and requirement
        /// counts, then wires craft and cancel to this controller.
        /// </summary>
        private void BuildMenu()
        {
            var entries = new List<CraftingMenuEntry>();
            foreach (CauldronRecipeEntry recipe in _recipes)
            {
                Recipe r = recipe.Recipe;
                var entry = new CraftingMenuEntry
                {
                    Name = CauldronRecipes.DisplayName(r),
                    Icon = UIFactory.GetItemIcon(r.m_item),
                    Amount = r.m_amount,
                    Enabled = recipe.CanCraft,
                    Note = recipe.LevelOk ? null : L.T("cauldron.level", recipe.RequiredLevel),
                    Warning = recipe.LevelOk ? null
                        : L.T("cauldron.required_cauldron_level_now", recipe.RequiredLevel, _station.GetLevel(true)),
                    Result = r.m_item,
                    Tag = recipe,
                };
                // Largest batch from 2 up to PortionMax that ingredients cover, stopping at the
                // first shortfall; enough for 2 but not 3 gives 2.
                int maxBatch = 1;
                if (DoubleAllowed(r) && recipe.CanCraft)
                    for (int t = 2; t <= Plugin.PortionMax; t++)
                    {
                        if (!Easy.NoCost && !_player.NoCostCheat() && !CauldronRecipes.HasIngredients(_player, r, t)) break;
                        maxBatch = t;
                    }
                entry.MaxBatch = maxBatch;
                // Zero-amount requirements are left out of the listed needs.
                foreach (Piece.Requirement req in r.m_resources)
                {
                    if (req.m_resItem == null) continue;
                    int need = req.GetAmount(1);
                    if (need <= 0) continue;
                    entry.Requirements.Add(new CraftingRequirement
                    {
                        Item = req.m_resItem,
                        Need = need,
                        Have = IngredientSource.Total(_player, req.m_resItem),
                    });
                }
                entries.Add(entry);
            }

            _menu = CraftingMenu.Create(_canvasRoot.transform,
                Localization.instance.Localize(_station.m_name),
                L.T("cauldron.level_plain", _station.GetLevel(true)),
                CauldronRecipes.IsPrepTable(_station) ? L.T("menu.prepare") : L.T("menu.cook"),
                entries, _station.m_icon, _station.GetLevel(true));
            // The chosen entry's Tag carries the recipe entry back; errors in OnRecipeChosen are
            // routed to Fail.
            _menu.OnCraft = e =>
            {
                try { OnRecipeChosen((CauldronRecipeEntry)e.Tag, _menu != null ? _menu.Quantity : 1); } catch (Exception ex) { Fail(ex); }
            };
            // Extra menu tab is added after the menu exists; cancelling the menu closes the whole
            // screen.
            _menu.QuantityStartsAtOne = true;
            BuildMenuPanel();
            _menu.OnCancel = Close;
            // Bir kare sonra yerleştirilene kadar gizli kalır.
            _menu.Root.SetActive(false);
            // The menu stays hidden until Place runs on the next frame.
            StartCoroutine(Safety.Guard(PlaceMenuNextFrame(), Fail));
        }

        /// <summary>
        /// After one frame, places and shows the menu, unless it was destroyed in the meantime.
        /// </summary>
        private IEnumerator PlaceMenuNextFrame()
        {
            yield return null;
            if (_menu == null || _menu.Root == null) yield break;
            _menu.Place((RectTransform)_canvasRoot.transform);
            _menu.Root.SetActive(true);
        }

        // PORSİYON — seçilen yemeğin miktarı (Porsiyon sekmesi).
        /// <summary>Porsiyon çarpanı bu tarif için açık mı.</summary>
        private bool DoubleAllowed(Recipe recipe)
        {
            // Portions need the Double perk and exclude test, feast and one-ingredient recipes.
            return recipe != null && GeneralMastery.Unlocked(GeneralPerk.Double)
                && !CauldronRecipes.IsTestRecipe(recipe) && !FeastMode.IsFeastRecipe(recipe)
                && !recipe.m_requireOnlyOneIngredient;
        }

        /// <summary>
        /// Runs the same checks for single and batch cooking, then starts a feast if the recipe
        /// qualifies, otherwise the normal step run.
        /// </summary>
        private void OnRecipeChosen(CauldronRecipeEntry entry, int quantity = 1)
        {
            if (!entry.LevelOk)
            {
                _player.Message(MessageHud.MessageType.Center,
                    L.T("cauldron.cauldron_level_too_low", entry.RequiredLevel));
                return;
            }
            // The single-portion check runs first, so a recipe with no ingredients at all gets the
            // generic missing message.
            if (!CauldronRecipes.HasIngredients(_player, entry.Recipe, 1))
            {
                _player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return;
            }

            Recipe recipe = entry.Recipe;
            // Quantity only counts when portions are allowed and is capped at PortionMax; quantity
            // 5 with a maximum of 3 gives 3.
            _mult = quantity >= 2 && DoubleAllowed(recipe) ? Mathf.Min(quantity, Plugin.PortionMax) : 1;
            if (_mult > 1 && !CauldronRecipes.HasIngredients(_player, recipe, _mult))
            {
                _player.Message(MessageHud.MessageType.Center, L.T("cauldron.not_enough_ingredients_x", _mult));
                return;
            }
            // Needs room for twice the output amount times the multiplier before any step is
            // played.
            if (!_player.GetInventory().CanAddItem(recipe.m_item.gameObject, recipe.m_amount * 2 * _mult))
            {
                _player.Message(MessageHud.MessageType.Center, "$inventory_full");
                return;
            }

            _recipe = recipe;
            // The menu is torn down before game UI is built over the same canvas.
            if (_menu != null) _menu.Destroy();
            _menu = null;
            if (_menuPanel != null) Destroy(_menuPanel);
            _menuPanel = null;

            // The feast path sets its own camera in RunFeast, so StartWorldView is not called
            // here.
            if (TryBeginFeast(recipe))
            {
                Tier.BeginRecipe(recipe);
                BuildGameArea();
                StartCoroutine(Safety.Guard(RunFeast(), Fail));
                return;
            }

            // The one-ingredient choice is fixed once here, and Tier, BuildSteps and later the
            // outcome all use it.
            _only = CauldronRecipes.ChooseOnlyOne(recipe, _player, true);
            Tier.BeginRecipe(recipe, _only);
            _steps = CauldronRecipes.BuildSteps(recipe, _station, _only);
            BuildGameArea();
            StartWorldView();
            StartCoroutine(Safety.Guard(RunSteps(), Fail));
        }

        /// <summary>
        /// Builds the game area, shifted 280 units right, with header, step root and status text,
        /// then countdown, studio and step strip.
        /// </summary>
        private void BuildGameArea()
        {
            _gameRoot = new GameObject("GameRoot", typeof(RectTransform));
            _gameRoot.transform.SetParent(_canvasRoot.transform, false);
            RectTransform root = (RectTransform)_gameRoot.transform;
            root.anchoredPosition = new Vector2(280f, 0f);

            _headerText = UIFactory.CreateText(_gameRoot.transform, "", 24, TextAnchor.MiddleCenter,
                Color.white, new Vector2(0f, 270f), new Vector2(520f, 40f));

            _stepRoot = new GameObject("StepRoot", typeof(RectTransform));
            _stepRoot.transform.SetParent(_gameRoot.transform, false);

            _statusText = UIFactory.CreateText(_gameRoot.transform, "", 34, TextAnchor.MiddleCenter,
                Color.white, new Vector2(0f, -270f), new Vector2(520f, 60f));
            _statusText.fontStyle = FontStyle.Bold;

            // Studio is built before the strip so scene objects exist when the first step is
            // created.
            _countdown = new CountdownOverlay(_canvasRoot.transform, root.anchoredPosition, -335f);
            BuildStudio();
            BuildStepStrip();
        }

        // ADIM ÇİPLERİ

        /// <summary>Yemeğin tüm adımları, tamamlandıkça skorla gelen simgeler halinde.</summary>
        private void BuildStepStrip()
        {
            // Lays out one chip per step centred on x = 0; with five steps, total 252, first
            // centre -104, spacing 52. With zero steps the loop does nothing.
            int count = _steps != null ? _steps.Count : 0;
            float total = count * StripSlot + (count - 1) * StripGap;
            for (int i = 0; i < count; i++)
            {
                float x = -total / 2f + StripSlot / 2f + i * (StripSlot + StripGap);
                GameObject slot = UIFactory.CreateImage(_gameRoot.transform, Color.black,
                    new Vector2(StripSlot, StripSlot), new Vector2(x, StripY));
                slot.GetComponent<Image>().raycastTarget = false;
                UIFactory.StyleSlot(slot);
                // Orange outline marks the active step; it is off until SetActiveStrip turns it
                // on.
                Outline ring = slot.AddComponent<Outline>();
                ring.effectColor = UIFactory.ValheimOrange;
                ring.effectDistance = new Vector2(2.5f, -2.5f);
                ring.enabled = false;

                Image icon = UIFactory.CreateIcon(slot.transform, _steps[i].Icon,
                    new Vector2(34f, 34f), Vector2.zero);
                // Icons start dimmed and become full white once their step is active or scored,
                // and they stay that way.
                if (_steps[i].Icon != null) icon.color = new Color(1f, 1f, 1f, 0.35f);
                Text score = UIFactory.CreateText(slot.transform, "", 13, TextAnchor.LowerRight,
                    Color.white, new Vector2(1f, -1f), new Vector2(StripSlot - 4f, StripSlot - 4f));

                _stripSlots.Add((RectTransform)slot.transform);
                _stripIcons.Add(icon);
                _stripScores.Add(score);
                _stripActive.Add(ring);
            }
        }

        /// <summary>
        /// Index -1 clears every highlight; the active chip is scaled to 1.15.
        /// </summary>
        private void SetActiveStrip(int index)
        {
            for (int i = 0; i < _stripSlots.Count; i++)
            {
                bool on = i == index;
                _stripActive[i].enabled = on;
                _stripSlots[i].localScale = Vector3.one * (on ? 1.15f : 1f);
                if (on && _stripIcons[i].sprite != null) _stripIcons[i].color = Color.white;
            }
        }

        /// <summary>
        /// Ignores out-of-range indices; the colour uses pts/max, or 1 when max is zero, and 7.5 of
        /// 10 is written "7.5/10".
        /// </summary>
        private void SetStripScore(int index, float pts, float max)
        {
            if (index < 0 || index >= _stripSlots.Count) return;
            float p = max > 0f ? pts / max : 1f;
            if (_stripIcons[index].sprite != null) _stripIcons[index].color = Color.white;
            _stripScores[index].text = FormatPoints(pts) + "/" + FormatPoints(max);
            _stripScores[index].color = CauldronRecipes.ScoreColor(p);
        }

        /// <summary>
        /// Any outcome other than Perfect, Good or Refund is shown as burned.
        /// </summary>
        private static string OutcomeLabel(CauldronOutcome o)
        {
            switch (o)
            {
                case CauldronOutcome.Perfect: return "Chef's Kiss";
                case CauldronOutcome.Good: return L.T("cauldron.good");
                case CauldronOutcome.Refund: return L.T("cauldron.ingredients_refunded");
                default: return L.T("menu.dish_burned");
            }
        }

        /// <summary>
        /// Summary card: the total fraction as a whole percent (0.734 shows %73), the outcome
        /// label, a bar marked at the three thresholds, and raw points.
        /// </summary>
        private void ShowSummary(float total, CauldronOutcome outcome)
        {
            Color col = CauldronRecipes.ScoreColor(total);
            GameObject card = UIFactory.CreateImage(_gameRoot.transform,
                new Color(0.08f, 0.065f, 0.05f, 0.93f), new Vector2(460f, 190f), new Vector2(0f, 20f));
            UIFactory.StylePanel(card);
            Transform t = card.transform;
            UIFactory.CreateText(t, L.T("result.total"), 20, TextAnchor.MiddleCenter, UIFactory.ValheimOrange,
                new Vector2(0f, 71f), new Vector2(420f, 28f));
            UIFactory.CreateText(t, "<b>%" + Mathf.RoundToInt(total * 100f) + "</b>   <size=24>" + OutcomeLabel(outcome) + "</size>",
                40, TextAnchor.MiddleCenter, col, new Vector2(0f, 22f), new Vector2(420f, 52f));
            float[] cuts = { CauldronRecipes.RefundThreshold, CauldronRecipes.GoodThreshold, CauldronRecipes.PerfectThreshold };
            LogBar.Build(t, new Vector2(0f, -22f), 380f, total, col, cuts);
            UIFactory.CreateText(t, L.T("result.points", FormatPoints(_points), FormatPoints(_maxPoints)), 17,
                TextAnchor.MiddleCenter, new Color(0.85f, 0.83f, 0.78f), new Vector2(0f, -73f), new Vector2(420f, 24f));
        }

        // 3D STÜDYO

        /// <summary>Kazanın yanındaki mutfak eklentileri.</summary>
        private HashSet<string> _extensions;

        /// <summary>
        /// Creates the 3D studio; if its main scene cannot be built, the studio is disposed and
        /// steps fall back to 2D versions.
        /// </summary>
        private void BuildStudio()
        {
            // Without a StudioMode setting, Screen mode is used.
            Studio3DMode mode = Plugin.StudioMode != null ? Plugin.StudioMode.Value : Studio3DMode.Screen;
            _studio = Studio.Create(_gameRoot.transform, mode);
            if (_studio == null) return;
            // Prep tables build the workbench scene from the station itself and mark it tried, so
            // GetButcherScene never rebuilds it.
            if (CauldronRecipes.IsPrepTable(_station))
            {
                _butcherScene = SurfaceScene.BuildFromStation(_studio, _station, "Yemek hazırlama masası");
                _butcherTried = true;
                if (_butcherScene == null)
                {
                    Jotunn.Logger.LogWarning("[ChefsKiss] 3D hazırlama masası kurulamadı, 2D kullanılacak");
                    _studio.Dispose();
                    _studio = null;
                }
                return;
            }
            // Cauldrons read nearby kitchen extensions, which decide the spice rack here and the
            // stump-or-butcher choice later.
            _extensions = Kitchen.Extensions(_station);
            _cauldronScene = CauldronScene.Build(_studio, _station, Kitchen.ShowSpiceRack(_extensions));
            if (_cauldronScene == null)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] 3D kazan sahnesi kurulamadı, 2D kullanılacak");
                _studio.Dispose();
                _studio = null;
            }
        }

        /// <summary>
        /// Ensures the workbench scene is built at most once; a failed build stays null.
        /// </summary>
        private bool _butcherTried;
        /// <summary>Tezgâh sahnesi ilk gerektiğinde kurulur: önce kütük, olmazsa kasap masası.</summary>
        private SurfaceScene GetButcherScene()
        {
            // Without a studio there is no workbench scene; otherwise a stump is tried unless the
            // extensions ask for a butcher table, and the butcher table is the fallback.
            if (_studio == null) return null;
            if (!_butcherTried)
            {
                _butcherTried = true;
                if (!Kitchen.UseButcherTable(_extensions)) _butcherScene = SurfaceScene.BuildStump(_studio);
                if (_butcherScene == null) _butcherScene = SurfaceScene.BuildButcher(_studio);
            }
            return _butcherScene;
        }

        /// <summary>
        /// Mortar scene, built lazily once on the first Grind step.
        /// </summary>
        private SurfaceScene _mortarScene;
        private bool _mortarTried;
        private SurfaceScene GetMortarScene()
        {
            if (_studio == null) return null;
            if (!_mortarTried) { _mortarTried = true; _mortarScene = SurfaceScene.BuildMortar(_studio); }
            return _mortarScene;
        }

        /// <summary>
        /// Scene references are dropped with the studio they were built in, so later visibility
        /// checks skip them.
        /// </summary>
        private void DisposeStudio()
        {
            if (_studio != null) { _studio.Dispose(); _studio = null; }
            _cauldronScene = null;
            _butcherScene = null;
            _mortarScene = null;
        }

        // ADIM DİZİSİ

        private IEnumerator RunSteps()
        {
            // Each step resets scene visibility, builds its minigame (or a bar fallback), counts
            // down 3, waits for the finish, scores, pauses 0.8 s and disposes.
            for (int i = 0; i < _steps.Count; i++)
            {
                CauldronStepDef def = _steps[i];
                // In menu mode this switches _recipe and Tier to the step's recipe before the step
                // is built.
                if (_menuMode) MenuBeginStep(i);
                _headerText.text = "";
                SetActiveStrip(i);
                if (_studio != null) _studio.Hide();
                // Scenes start each step from cauldron-visible; CreateStep then hides or shows
                // what its mechanic needs.
                if (_cauldronScene != null) { _cauldronScene.SetVisible(true); _cauldronScene.SetDecorVisible(false); }
                if (_butcherScene != null) _butcherScene.SetVisible(false);
                if (_mortarScene != null) _mortarScene.SetVisible(false);
                // Index and counted flag are set before building, so an exit during the countdown
                // scores against this step.
                _currentIndex = i;
                _activeCounted = false;

                Tier.BeginStep(def.Ingredient, first: true);

                // Step-specific build errors fall back to a bar; the half-built step is disposed
                // first and the studio and workbench are hidden.
                try
                {
                    _activeStep = CreateStep(def);
                    _activeStep.Build(_stepRoot.transform);
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning("[ChefsKiss] Adım kurulamadı (" + def.Label + "), yedek bar mekaniği: " + ex);
                    // Yarım kurulan adım ayrı ayrı dispose edilir ki sahnesi kalmasın
                    try { if (_activeStep != null) _activeStep.Dispose(); } catch { }
                    if (_studio != null) _studio.Hide();
                    if (_butcherScene != null) _butcherScene.SetVisible(false);
                    if (_cauldronScene != null) _cauldronScene.SetVisible(true);
                    _activeStep = FallbackStep(def);
                    _activeStep.Build(_stepRoot.transform);
                }
                // Tezgâh sahnesi açıkken parlama kapatılır.
                if (_studio != null)
                {
                    // Bloom is turned off while the workbench root is active.
                    bool workbench = _butcherScene != null && _butcherScene.Piece != null
                        && _butcherScene.Piece.Root != null && _butcherScene.Piece.Root.activeSelf;
                    _studio.Bloom = !workbench;
                }
                _statusText.text = "";
                yield return _countdown.Run(3);

                _started = true;
                _activeStep.Begin();
                while (!_activeStep.IsFinished) yield return null;

                // Negative points or maxima are clamped to zero before being added to run totals
                // and menu sums.
                float pts = Mathf.Max(0f, _activeStep.Points);
                float max = Mathf.Max(0f, _activeStep.MaxPoints);
                _points += pts;
                _maxPoints += max;
                MenuAddPoints(i, pts, max);
                _activeCounted = true;

                _statusText.text = "";
                SetStripScore(i, pts, max);
                // Score stays visible on the chip for 0.8 s before the next step.
                yield return new WaitForSeconds(0.8f);
                _activeStep.Dispose();
                _activeStep = null;
            }

            // Menu runs resolve each dish separately; a single recipe uses FinishRoutine.
            yield return _menuMode ? MenuFinishRoutine() : FinishRoutine();
        }

        /// <summary>
        /// Picks a minigame for the step's mechanic; most cases try a 3D version first and restore
        /// scene visibility before falling back to a 2D or bar step.
        /// </summary>
        private IMinigameStep CreateStep(CauldronStepDef def)
        {
            MechanicType mechanic = CauldronRecipes.GetMechanic(def);
            switch (mechanic)
            {
                // The workbench is shown and the cauldron hidden before TryCreate; on null both
                // are put back and a 2D chop is used.
                case MechanicType.Chop:
                {
                    SurfaceScene butcher = GetButcherScene();
                    if (butcher != null)
                    {
                        if (_cauldronScene != null) _cauldronScene.SetVisible(false);
                        butcher.SetVisible(true);
                        IMinigameStep step = MeatChopStep.TryCreate(_studio, butcher, def.Ingredient, def.Icon);
                        if (step != null) return step;
                        butcher.SetVisible(false);
                        if (_cauldronScene != null) _cauldronScene.SetVisible(true);
                    }
                    return new ChopStep(def.Icon);
                }
                case MechanicType.Squeeze:
                {
                    Color juice = CauldronRecipes.GetJuiceColor(def);
                    SurfaceScene butcher = GetButcherScene();
                    if (butcher != null)
                    {
                        if (_cauldronScene != null) _cauldronScene.SetVisible(false);
                        butcher.SetVisible(true);
                        IMinigameStep step = HammerSmashStep.TryCreate(_studio, butcher, def.Ingredient, juice);
                        if (step != null) return step;
                        butcher.SetVisible(false);
                        if (_cauldronScene != null) _cauldronScene.SetVisible(true);
                    }
                    return new SqueezeStep(def.Icon, juice);
                }
                case MechanicType.Assemble:
                {
                    // Assembly uses the ingredients of earlier steps (same recipe only, in menu
                    // mode), found through IndexOf(def).
                    var items = MenuAssembleOrder(_steps.IndexOf(def));
                    if (def.IsSkewer)
                    {
                        SurfaceScene butcher = GetButcherScene();
                        if (butcher != null)
                        {
                            if (_cauldronScene != null) _cauldronScene.SetVisible(false);
                            butcher.SetVisible(true);
                            SkewerStep skewer = SkewerStep.TryCreate(_studio, butcher, items);
                            if (skewer != null) return skewer;
                            butcher.SetVisible(false);
                            if (_cauldronScene != null) _cauldronScene.SetVisible(true);
                        }
                        var alternated = new List<CauldronStepDef>();
                        // 2D skewer fallback repeats the item list SkewerStep.Repeat times; Repeat
                        // 2 with [A, B] gives [A, B, A, B].
                        for (int k = 0; k < SkewerStep.Repeat; k++) alternated.AddRange(items);
                        items = alternated;
                    }
                    return new CauldronAssembleStep(items, _studio, _cauldronScene, StirStep.LoadCauldronSprite());
                }
                case MechanicType.LayerPour:
                {
                    int idx = _steps.IndexOf(def);
                    var items = MenuAssembleOrder(idx);
                    SurfaceScene butcher = LayerPourStep.CanRun(items) ? GetButcherScene() : null;
                    if (butcher != null)
                    {
                        if (_cauldronScene != null) _cauldronScene.SetVisible(false);
                        butcher.SetVisible(true);
                        LayerPourStep step = LayerPourStep.TryCreate(_studio, butcher, items, def.Result);
                        if (step != null)
                        { step.DishOk = (p, m) => MenuDishOk(idx, p, m); return step; }
                        butcher.SetVisible(false);
                        if (_cauldronScene != null) _cauldronScene.SetVisible(true);
                    }
                    // Without a workbench pour, earlier items are assembled in the cauldron, or a
                    // bar is used if there are none.
                    if (items.Count > 0) return new CauldronAssembleStep(items, _studio, _cauldronScene, StirStep.LoadCauldronSprite());
                    return new BarStep(def.Icon, _station != null ? _station.m_icon : null);
                }
                // Several mechanics (pie, fish, knead, dust and others) try only the workbench
                // version through OnTable and otherwise use a bar.
                case MechanicType.Pie:
                {
                    IMinigameStep step = OnTable(t => PieStep.TryCreate(_studio, t, def.Fillings, def.Result));
                    if (step != null) return step;
                    return new BarStep(def.Icon, _station != null ? _station.m_icon : null);
                }
                case MechanicType.FishClean:
                {
                    IMinigameStep step = OnTable(t => FishCleanStep.TryCreate(_studio, t, def.Ingredient));
                    if (step != null) return step;
                    return new BarStep(def.Icon, _station != null ? _station.m_icon : null);
                }
                case MechanicType.Wrap:
                {
                    IMinigameStep step = OnTable(t => WrapStep.TryCreate(_studio, t, def.Filling, def.Result));
                    if (step != null) return step;
                    var items = MenuAssembleOrder(_steps.IndexOf(def));
                    if (items.Count > 0) return new CauldronAssembleStep(items, _studio, _cauldronScene, StirStep.LoadCauldronSprite());
                    return new BarStep(def.Icon, _station != null ? _station.m_icon : null);
                }
                case MechanicType.Stir:
                    // A missing WorldStir setting counts as enabled; the stir order is world
                    // cauldron, studio cauldron, then 2D stir.
                    if (Plugin.WorldStir == null || Plugin.WorldStir.Value)
                    {
                        IMinigameStep worldStep = TryWorldStir();
                        if (worldStep != null) return worldStep;
                    }
                    if (_studio != null && _cauldronScene != null)
                    {
                        CauldronStirStep step = CauldronStirStep.TryCreate(_studio, _cauldronScene, _recipe.m_item);
                        if (step != null) return step;
                    }
                    return new StirStep(UIFactory.GetItemIcon(_recipe.m_item), _station != null ? _station.m_icon : null);

                case MechanicType.Honey:
                {
                    PourStyle style = CauldronRecipes.GetPourStyle(def);
                    SurfaceScene butcher = GetButcherScene();
                    if (butcher != null)
                    {
                        if (_cauldronScene != null) _cauldronScene.SetVisible(false);
                        butcher.SetVisible(true);
                        // The honey target is a meat ingredient, else another ingredient, else the
                        // dish; the burst icon falls back to the ingredient's own icon.
                        TankardHoneyStep honey = TankardHoneyStep.TryCreate(_studio, butcher, GetPourTargetItem(def), style);
                        if (honey != null) honey.BurstIcon = def.Icon ?? (def.Ingredient != null ? UIFactory.GetItemIcon(def.Ingredient) : null);
                        if (honey != null) return honey;
                        butcher.SetVisible(false);
                        if (_cauldronScene != null) _cauldronScene.SetVisible(true);
                    }
                    return new HoneyStep(GetPourTarget(def), def.Icon, style);
                }
                case MechanicType.Conveyor:
                {
                    // Dünya kamerası kazanın başına yerleştiyse bant kazanın önüne kurulur.
                    Vector3? bench = null;
                    // When the world camera is placed and framed and the cauldron spot is found,
                    // the conveyor runs in the world and gets no studio or scene.
                    if ((Plugin.WorldConveyor == null || Plugin.WorldConveyor.Value) && _world != null
                        && _world.IsPlaced && _world.Framed)
                    {
                        Vector3 at;
                        float bearing;
                        if (WorldStirStep.PlaceAtCauldron(_station, _world, out at, out bearing)) bench = at;
                    }
                    if (bench.HasValue && _studio != null) _studio.Hide();
                    return new ConveyorStep(def.Icon, GetIngredientName(def),
                        CauldronRecipes.GetDecoyIcons(_recipe, def.Ingredient),
                        GetCauldronSideIcon(),
                        bench.HasValue ? null : _studio, bench.HasValue ? null : _cauldronScene, bench);
                }
                case MechanicType.Knead:
                {
                    IMinigameStep step = OnTable(t => KneadStep.TryCreate(_studio, t, def.Ingredient));
                    if (step != null) return step;
                    return new BarStep(def.Icon, _station != null ? _station.m_icon : null);
                }
                case MechanicType.Dust:
                {
                    IMinigameStep step = OnTable(t => DustStep.TryCreate(_studio, t, def.Ingredient));
                    if (step != null) return step;
                    return new BarStep(def.Icon, _station != null ? _station.m_icon : null);
                }
                // Grind tries the mortar scene first, then the workbench, then a bar.
                case MechanicType.Grind:
                {
                    SurfaceScene mortar = GetMortarScene();
                    if (mortar != null)
                    {
                        if (_cauldronScene != null) _cauldronScene.SetVisible(false);
                        if (_butcherScene != null) _butcherScene.SetVisible(false);
                        mortar.SetVisible(true);
                        IMinigameStep step = GrindStep.TryCreate(_studio, mortar, def.Ingredient);
                        if (step != null) return step;
                        mortar.SetVisible(false);
                        if (_cauldronScene != null) _cauldronScene.SetVisible(true);
                    }
                    IMinigameStep tableStep = OnTable(t => GrindStep.TryCreate(_studio, t, def.Ingredient));
                    if (tableStep != null) return tableStep;
                    return FallbackStep(def);
                }
                case MechanicType.Stuff:
                {
                    IMinigameStep step = OnTable(t => StuffStep.TryCreate(_studio, t, def.Filling, def.Result));
                    if (step != null) return step;
                    return FallbackStep(def);
                }
                // Plate arrangements use the fillings, other arrangements use the feast item name;
                // both run on the workbench.
                case MechanicType.FeastArrange:
                {
                    IMinigameStep feast;
                    if (def.IsPlate)
                        feast = OnTable(t => FeastArrangeStep.TryCreatePlate(_studio, t, def.Fillings, def.Result));
                    else
                        feast = OnTable(t => FeastArrangeStep.TryCreate(_studio, t, FeastItemName, def.Ingredient));
                    if (feast != null) return feast;
                    return FallbackStep(def);
                }
                case MechanicType.FeastSprinkle:
                {
                    IMinigameStep step = OnTable(t => FeastSprinkleStep.TryCreate(_studio, t, FeastItemName, def.Ingredient));
                    if (step != null) return step;
                    return FallbackStep(def);
                }
                // Feast pour tries the feast workbench version, then a honey pour onto the dish on
                // the workbench, then a 2D honey pour.
                case MechanicType.FeastPour:
                {
                    ItemDrop dish = _feastRecipe != null ? _feastRecipe.m_item : _recipe.m_item;
                    IMinigameStep step = OnTable(t => TankardHoneyStep.TryCreateFeast(_studio, t, FeastItemName, def.Ingredient));
                    if (step != null) return step;
                    SurfaceScene butcher = GetButcherScene();
                    if (butcher != null)
                    {
                        if (_cauldronScene != null) _cauldronScene.SetVisible(false);
                        butcher.SetVisible(true);
                        TankardHoneyStep table = TankardHoneyStep.TryCreate(_studio, butcher, dish, PourStyle.Honey);
                        if (table != null) { table.BurstIcon = def.Icon; return table; }
                        butcher.SetVisible(false);
                        if (_cauldronScene != null) _cauldronScene.SetVisible(true);
                    }
                    return new HoneyStep(UIFactory.GetItemIcon(dish), def.Icon, PourStyle.Honey);
                }
                case MechanicType.Peel:
                {
                    IMinigameStep step = OnTable(t => PeelStep.TryCreate(_studio, t, def.Ingredient));
                    if (step != null) return step;
                    return FallbackStep(def);
                }
                case MechanicType.MushroomClean:
                {
                    IMinigameStep step = OnTable(t => MushroomCleanStep.TryCreate(_studio, t, def.Ingredient));
                    if (step != null) return step;
                    return FallbackStep(def);
                }
                // Egg cracking is played in the world only with a placed, framed camera and a
                // found cauldron mouth; each miss is logged before falling back to the workbench.
                case MechanicType.EggCrack:
                {
                    // Önce dünyada kazanın ağzında, olmazsa stüdyoda tezgâhta.
                    bool wantWorld = Plugin.WorldEgg == null || Plugin.WorldEgg.Value;
                    if (wantWorld && (_world == null || !_world.IsPlaced || !_world.Framed))
                        Log.Info("[ChefsKiss] Yumurta kırma: dünya kamerası hazır değil ("
                            + (_world == null ? "kamera yok: Deneme/DunyadaKaristirma kapalı ya da kazanın başına sığmadı" : "yerleşmedi")
                            + "), stüdyoda oynanacak");
                    if (wantWorld && _world != null && _world.IsPlaced && _world.Framed)
                    {
                        Vector3 at;
                        float bearing;
                        if (!WorldStirStep.PlaceAtCauldron(_station, _world, out at, out bearing))
                            Log.Info("[ChefsKiss] Yumurta kırma: kazan ağzı bulunamadı, stüdyoda oynanacak");
                        else
                        {
                            IMinigameStep worldStep = EggCrackStep.TryCreateWorld(_world, at, bearing, def.Ingredient);
                            if (worldStep != null)
                            {
                                if (_studio != null) _studio.Hide();
                                return worldStep;
                            }
                        }
                    }
                    IMinigameStep step = OnTable(t =>
                    {
                        return EggCrackStep.TryCreate(_studio, t, def.Ingredient);
                    });
                    if (step != null) return step;
                    return FallbackStep(def);
                }
                // All scenes are hidden before the reheat pan; if no pan step is made, the
                // cauldron is shown again for the 2D reheat.
                case MechanicType.Reheat:
                {
                    if (_cauldronScene != null) _cauldronScene.SetVisible(false);
                    if (_butcherScene != null) _butcherScene.SetVisible(false);
                    if (_mortarScene != null) _mortarScene.SetVisible(false);
                    IMinigameStep pan = ReheatPanStep.TryCreate(_studio, def.Ingredient);
                    if (pan != null) return pan;
                    if (_cauldronScene != null) _cauldronScene.SetVisible(true);
                    return new ReheatStep(def.Ingredient, false);
                }
                // Mechanics with no case here get a bar.
                default:
                    return FallbackStep(def);
            }
        }

        /// <summary>Ziyafet yemeğinin, yoksa tarifin nesne adı.</summary>
        private string FeastItemName
        {
            // Feast item name when a feast recipe is set, otherwise the current recipe's item
            // name, otherwise null.
            get
            {
                return _feastRecipe != null && _feastRecipe.m_item != null ? _feastRecipe.m_item.gameObject.name
                    : _recipe != null && _recipe.m_item != null ? _recipe.m_item.gameObject.name : null;
            }
        }

        /// <summary>
        /// Bar step with the step icon, else the ingredient's icon, else none, aimed at the station
        /// icon.
        /// </summary>
        private IMinigameStep FallbackStep(CauldronStepDef def)
        {
            Sprite target = _station != null ? _station.m_icon : null;
            return new BarStep(def != null && def.Icon != null ? def.Icon
                : def != null && def.Ingredient != null ? UIFactory.GetItemIcon(def.Ingredient) : null,
                target);
        }

        /// <summary>
        /// Kazanın başına dünya kamerası kurar; yer yoksa adımlar stüdyoda oynanır.
        /// </summary>
        private void StartWorldView()
        {
            // Skipped when the WorldStir setting is off or for prep tables; the camera is released
            // when it cannot be placed, so later steps play in the studio.
            if (Plugin.WorldStir != null && !Plugin.WorldStir.Value) return;
            if (_station == null || CauldronRecipes.IsPrepTable(_station)) return;
            _world = WorldView.Create(_player);

            Vector3 at;
            float bearing;
            if (!WorldStirStep.PlaceAtCauldron(_station, _world, out at, out bearing))
            { Log.Info("[ChefsKiss] Kazanın etrafında kameraya yer yok, kazan stüdyoda oynanacak"); ReleaseWorld(); }
        }

        /// <summary>Karıştırmayı dünyadaki kazanda kurmayı dener; olmazsa kamerayı bırakır.</summary>
        private IMinigameStep TryWorldStir()
        {
            // Reuses the camera from StartWorldView or creates one; if the step cannot be made the
            // camera is released, so later world checks see null.
            if (_station == null || CauldronRecipes.IsPrepTable(_station)) return null;
            if (_world == null) _world = WorldView.Create(_player);
            WorldStirStep step = WorldStirStep.TryCreate(_station, _recipe.m_item, _world);
            if (step == null) { _world.Release(); _world = null; return null; }
            if (_studio != null) _studio.Hide();
            return step;
        }

        /// <summary>Animasyonu, dünya kamerasını ve girdi kilidini bırakır.</summary>
        private void LetGo()
        {
            // Each release is guarded on its own, and _animDone keeps TickMenuAnim from restarting
            // the animation during results.
            try { StopMenuAnim(); } catch { }
            _animDone = true;
            try { ReleaseWorld(); } catch { }
            if (_inputBlocked)
            {
                Safety.ReleaseInput();
                _inputBlocked = false;
            }
        }

        /// <summary>
        /// Sets _world to null after release, so repeated calls from LetGo, Close and OnDestroy do
        /// nothing.
        /// </summary>
        private void ReleaseWorld()
        {
            if (_world != null) _world.Release();
            _world = null;
        }

        /// <summary>
        /// Adımı tezgâh sahnesinde kurar; kurulamazsa tezgâhı gizleyip kazan sahnesine döner.
        /// </summary>
        private IMinigameStep OnTable(System.Func<SurfaceScene, IMinigameStep> make)
        {
            // Shows the workbench and hides the cauldron, then asks make for a step; on null,
            // visibility is restored and null returned for the caller's fallback.
            SurfaceScene butcher = GetButcherScene();
            if (butcher == null) return null;
            if (_cauldronScene != null) _cauldronScene.SetVisible(false);
            butcher.SetVisible(true);
            IMinigameStep step = make(butcher);
            if (step != null) return step;
            butcher.SetVisible(false);
            if (_cauldronScene != null) _cauldronScene.SetVisible(true);
            return null;
        }

        /// <summary>
        /// Icon of the first meat resource other than the step's own ingredient, else the first
        /// other resource, else the dish; [Honey (step), Carrot, RawMeat] gives RawMeat.
        /// </summary>
        private Sprite GetPourTarget(CauldronStepDef def)
        {
            ItemDrop main = null;
            foreach (Piece.Requirement req in _recipe.m_resources)
            {
                if (req.m_resItem == null || req.m_resItem == def.Ingredient || req.GetAmount(1) <= 0) continue;
                // Resources with zero amount are ignored when picking the target.
                if (IsMeat(req.m_resItem)) return UIFactory.GetItemIcon(req.m_resItem);
                if (main == null) main = req.m_resItem;
            }
            return main != null ? UIFactory.GetItemIcon(main) : UIFactory.GetItemIcon(_recipe.m_item);
        }

        /// <summary>
        /// Localised ingredient name, or the step label when there is no ingredient.
        /// </summary>
        private static string GetIngredientName(CauldronStepDef def)
        {
            return def.Ingredient != null ? Localization.instance.Localize(def.Ingredient.m_itemData.m_shared.m_name) : def.Label;
        }

        /// <summary>
        /// Prefers the station's Piece icon and falls back to the station icon.
        /// </summary>
        private Sprite GetCauldronSideIcon()
        {
            if (_station == null) return null;
            Piece piece = _station.GetComponent<Piece>();
            return piece != null && piece.m_icon != null ? piece.m_icon : _station.m_icon;
        }

        /// <summary>
        /// Same choice as GetPourTarget, but it returns the item instead of its icon.
        /// </summary>
        private ItemDrop GetPourTargetItem(CauldronStepDef def)
        {
            ItemDrop main = null;
            foreach (Piece.Requirement req in _recipe.m_resources)
            {
                if (req.m_resItem == null || req.m_resItem == def.Ingredient || req.GetAmount(1) <= 0) continue;
                if (IsMeat(req.m_resItem)) return req.m_resItem;
                if (main == null) main = req.m_resItem;
            }
            return main != null ? main : _recipe.m_item;
        }

        /// <summary>
        /// Meat here means the prefab name contains Meat or Fish, or is exactly NeckTail.
        /// </summary>
        private static bool IsMeat(ItemDrop item)
        {
            string name = item.gameObject.name;
            return name.Contains("Meat") || name.Contains("Fish") || name == "NeckTail";
        }

        /// <summary>
        /// Whole values drop decimals and others keep up to two: 3.0 gives "3" and 2.456 gives
        /// "2.46".
        /// </summary>
        private static string FormatPoints(float v)
        {
            return Mathf.Approximately(v, Mathf.Round(v)) ? Mathf.RoundToInt(v).ToString() : v.ToString("0.##");
        }

        // SONUÇ

        /// <summary>Bitişte malzeme yetmediyse gereken ve envanterdeki miktarları günlüğe yazar.</summary>
        private void LogMissing(Recipe recipe, int mult)
        {
            // Logs per requirement the needed amount times the multiplier, the inventory count,
            // and IngredientSource's verdict; logging errors are swallowed.
            try
            {
                var sb = new StringBuilder("[ChefsKiss] Bitişte malzeme yetmedi (" + recipe.name + " x" + mult + "): ");
                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    if (req == null || req.m_resItem == null) continue;
                    int need = req.GetAmount(1) * mult;
                    int got = _player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name);
                    bool ok = IngredientSource.Has(_player, req.m_resItem, need);
                    sb.Append(req.m_resItem.gameObject.name).Append(" gereken ").Append(need).Append(" envanter ").Append(got).Append(ok ? " (tamam)" : " (EKSİK)").Append("; ");
                }
                Jotunn.Logger.LogWarning(sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Single-recipe result: outcome from the points ratio, summary card, ingredient check with
        /// fallback to one portion, showcase, ApplyOutcome, mastery, then back to the menu.
        /// </summary>
        private IEnumerator FinishRoutine()
        {
            _finishing = true;
            LetGo();
            // With no recorded maximum the ratio is 0.
            float pct = _maxPoints > 0f ? _points / _maxPoints : 0f;
            CauldronOutcome outcome = CauldronRecipes.EvaluateOutcome(pct);
            bool test = CauldronRecipes.IsTestRecipe(_recipe);
            // Test recipes use the Bilinmiyor biome and skip mastery effects further down.
            Biome biome = test ? Biome.Bilinmiyor : Biomes.OfRecipe(_recipe, _only);
            bool saved = outcome == CauldronOutcome.Lost && Mastery.NoBurn(biome);
            bool halfBack = outcome == CauldronOutcome.Perfect && Mastery.HalfBack(biome);

            _statusText.text = "";
            if (_studio != null) _studio.Hide();
            SetActiveStrip(-1);
            ShowSummary(pct, outcome);
            var skip = new ResultSkip();
            yield return skip.Wait(SummaryTime);
            if (_studio != null) _studio.Hide();
            _gameRoot.SetActive(false);

            Sprite icon = UIFactory.GetItemIcon(_recipe.m_item);
            // No ingredient check is needed for tests, refunds or no-cost modes; a one-ingredient
            // run checks only the chosen item, at least 1.
            bool fed = test || outcome == CauldronOutcome.Refund || Easy.NoCost || _player.NoCostCheat() || (_only != null ? IngredientSource.Has(_player, _only.m_resItem, Mathf.Max(1, _only.GetAmount(1))) : CauldronRecipes.HasIngredients(_player, _recipe, _mult));
            // A multi-portion run that can no longer be covered falls back to one portion, after
            // logging the shortfall.
            if (!fed && _mult > 1 && _only == null)
            {
                // Çoklu porsiyona malzeme yetmediyse tek porsiyona düşülür.
                LogMissing(_recipe, _mult);
                if (CauldronRecipes.HasIngredients(_player, _recipe, 1))
                {
                    _player.Message(MessageHud.MessageType.Center, L.T("cauldron.ran_out_ingredients_x", _mult));
                    _mult = 1;
                    fed = true;
                }
            }
            if (!fed)
            {
                _player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                ResultShowcase.Show(icon, L.T("menu.out_ingredients"), ShowcaseTier.Refund, new Color(1f, 1f, 1f, 0.5f));
                yield return new WaitForSeconds(1.6f);
                Close();
                yield break;
            }

            // Test recipes only show the outcome label and produce nothing.
            if (CauldronRecipes.IsTestRecipe(_recipe))
            {
                ResultShowcase.Show(icon, L.T("result.test_done", OutcomeLabel(outcome)),
                    outcome == CauldronOutcome.Perfect ? ShowcaseTier.Perfect : ShowcaseTier.Good);
            }
            else switch (outcome)
            {
                case CauldronOutcome.Perfect:
                    ResultShowcase.Show(_recipe.m_item, CauldronRecipes.KissAmount(_recipe.m_amount * _mult, _mult), ShowcaseTier.Perfect);
                    break;
                case CauldronOutcome.Good:
                    ResultShowcase.Show(_recipe.m_item, _recipe.m_amount * _mult, ShowcaseTier.Good);
                    break;
                case CauldronOutcome.Refund:
                    ResultShowcase.Show(icon, L.T("menu.ingredients_refunded"), ShowcaseTier.Refund, new Color(1f, 1f, 1f, 0.5f));
                    break;
                case CauldronOutcome.Lost:
                    if (saved) ResultShowcase.Show(icon, L.T("menu.half_refunded", Mastery.Reward1Name), ShowcaseTier.Refund, new Color(1f, 1f, 1f, 0.5f));
                    else ResultShowcase.Show(icon, L.T("menu.dish_burned"), ShowcaseTier.Burnt, new Color(0.35f, 0.35f, 0.35f, 1f));
                    break;
            }

            if (PlayerAnim.Gone(_player)) { Close(); yield break; }
            // Mastery rewards need a successful ApplyOutcome and a non-test recipe.
            if (CauldronRecipes.ApplyOutcome(_station, _player, _recipe, outcome, _only, _mult) && !test)
            {
                if (saved) Mastery.TellSaved(biome);
                if (halfBack || saved)
                {
                    var half = new List<KeyValuePair<ItemDrop, int>>();
                    foreach (Piece.Requirement req in _recipe.m_resources)
                    {
                        if (req == null || req.m_resItem == null) continue;
                        // A one-ingredient run returns half only for the chosen requirement.
                        if (_only != null && req != _only) continue;
                        half.Add(new KeyValuePair<ItemDrop, int>(req.m_resItem, req.GetAmount(1) * _mult));
                    }
                    Mastery.GiveHalfBack(_player, biome, half);
                }
                if (outcome == CauldronOutcome.Perfect) Mastery.OnCooked(biome, icon, perfect: true);
            }
            yield return skip.Wait(1.6f);
            // Requests reopening the menu with this dish's item name; tests just close.
            if (!test) MenuReturn.Request(_station, _player, _recipe.m_item.gameObject.name);
            Close();
        }

        // YAŞAM DÖNGÜSÜ

        private void Update()
        {
            // Any exception during a frame closes the screen through Fail.
            try { UpdateSafe(); }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// Closes if the player is gone; cancel, distance or countdown timeout trigger an exit, but
        /// only before results begin, after which ticking continues.
        /// </summary>
        private void UpdateSafe()
        {
            if (PlayerAnim.Gone(_player)) { Close(); return; }
            if (Safety.CancelPressed || Safety.TooFar(_player, _station)
                || (_countdown != null && _countdown.TimedOut))
            {
                if (!_finishing) { MenuReturn.NoteCancel(); HandleExit(); return; }
            }
            if (_menu != null) _menu.Tick();
            TickMenuAnim();
            if (_activeStep != null) _activeStep.Tick(Time.deltaTime);
            // The ghost demo only runs for steps that implement IGhostDemo, and it is told whether
            // the countdown is still waiting.
            _ghost.Tick((_canvasRoot != null ? _canvasRoot.transform : transform), _activeStep as IGhostDemo,
                _countdown != null && _countdown.Waiting, Time.deltaTime);
        }

        /// <summary>
        /// Çıkış: oyunu erken bitirip o ana kadarki skoru alır; oynanmamış adımlar
        /// tahmini azami puanlarıyla sayılır.
        /// </summary>
        private void HandleExit()
        {
            // Feasts have their own exit; an unstarted run just closes without scoring.
            if (_feast) { FeastCancel(); return; }
            if (_recipe == null || !_started) { Close(); return; }

            // Ends early: counts the running step once, adds estimated maxima with zero points for
            // the rest, then runs the normal result routine.
            StopAllCoroutines();
            if (_countdown != null) _countdown.Hide();
            if (_activeStep != null)
            {
                // Partial points from the interrupted step are added only if not already counted.
                if (!_activeCounted)
                {
                    _points += Mathf.Max(0f, _activeStep.Points);
                    _maxPoints += Mathf.Max(0f, _activeStep.MaxPoints);
                    MenuAddPoints(_currentIndex, Mathf.Max(0f, _activeStep.Points), Mathf.Max(0f, _activeStep.MaxPoints));
                    _activeCounted = true;
                }
                _activeStep.Dispose();
                _activeStep = null;
            }
            // Unplayed steps lower the ratio: 8/10 done, 3/10 partial, two unplayed steps
            // estimated at 10 each gives 11/40 = 0.275.
            for (int i = _currentIndex + 1; i < _steps.Count; i++)
            {
                Tier.BeginStep(_steps[i].Ingredient, first: false);
                float est = CauldronRecipes.EstimateMaxPoints(_steps, i);
                _maxPoints += est; MenuAddPoints(i, 0f, est);
            }
            StartCoroutine(Safety.Guard(_menuMode ? MenuFinishRoutine() : FinishRoutine(), Fail));
        }

        /// <summary>
        /// Tracks whether the crafting animation is currently on; _animDone locks it off once
        /// results start.
        /// </summary>
        private bool _menuAnimOn;
        private bool _animDone;
        /// <summary>
        /// Player speed below which the animation is played.
        /// </summary>
        private const float MenuAnimStopSpeed = 0.5f;

        /// <summary>
        /// Hazırlık masasında dururken oyuncuya istasyonun çalışma animasyonunu oynatır.
        /// </summary>
        private void TickMenuAnim()
        {
            // Animation runs only at a prep table with no world camera, while the player is nearly
            // still and results have not started; errors count as off.
            bool want = false;
            try
            {
                want = !_animDone && _world == null && _player != null
                    && CauldronRecipes.IsPrepTable(_station)
                    && (_player.GetVelocity().magnitude < MenuAnimStopSpeed);
            }
            catch { want = false; }
            // PlayerAnim is only called when the wanted state changes.
            if (want == _menuAnimOn) return;
            _menuAnimOn = want;
            PlayerAnim.SetCrafting(_player, want ? StationAnim(_station) : 0);
        }

        /// <summary>İstasyonun kullanım animasyonu.</summary>
        internal static int StationAnim(CraftingStation cs)
        {
            // Reads the station's m_useAnimation field through HarmonyLib Traverse; a missing
            // field or a failed conversion gives 0.
            if (cs == null) return 0;
            try
            {
                Traverse f = Traverse.Create(cs).Field("m_useAnimation");
                return f.FieldExists() ? Convert.ToInt32(f.GetValue()) : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Turns the animation off only if it is on, so repeated calls do nothing.
        /// </summary>
        private void StopMenuAnim()
        {
            if (!_menuAnimOn) return;
            _menuAnimOn = false;
            PlayerAnim.SetCrafting(_player, 0);
        }

        /// <summary>
        /// Every teardown step is wrapped on its own, so one failure still lets the input release
        /// and Destroy run.
        /// </summary>
        private void Close()
        {
            StopAllCoroutines();
            try { StopMenuAnim(); } catch (Exception e) { Warn(e); }
            try { CleanupFeast(); } catch (Exception e) { Warn(e); }
            try { _ghost.Destroy(); } catch (Exception e) { Warn(e); }
            try { if (_activeStep != null) _activeStep.Dispose(); } catch (Exception e) { Warn(e); }
            _activeStep = null;
            try { if (_countdown != null) _countdown.Hide(); } catch (Exception e) { Warn(e); }
            try { ReleaseWorld(); } catch (Exception e) { Warn(e); }
            try { DisposeStudio(); } catch (Exception e) { Warn(e); }
            if (_inputBlocked) { Safety.ReleaseInput(); _inputBlocked = false; }
            Destroy(gameObject);
        }

        private bool _failed;
        /// <summary>
        /// Logs the first failure only and closes; if Close itself throws, the object is destroyed
        /// directly.
        /// </summary>
        private void Fail(Exception e)
        {
            if (_failed) return;
            _failed = true;
            Safety.LogError("Kazan", e);
            try { Close(); } catch { Destroy(gameObject); }
        }

        /// <summary>
        /// Logs errors from individual teardown steps without stopping Close.
        /// </summary>
        private static void Warn(Exception e) { Jotunn.Logger.LogWarning("[ChefsKiss] Kazan kapanırken: " + e.Message); }

        /// <summary>
        /// Also runs when Show replaces this instance; released fields are already null or false,
        /// so repeating the releases does nothing.
        /// </summary>
        private void OnDestroy()
        {
            try { StopMenuAnim(); } catch { }
            NetSync.Release(_claim);
            ReleaseWorld();
            DisposeStudio();
            if (_inputBlocked) { Safety.ReleaseInput(); _inputBlocked = false; }
            // Clears the static only if it still points here, so a replacement created by Show
            // stays registered.
            if (_instance == this) _instance = null;
        }
    }
}
