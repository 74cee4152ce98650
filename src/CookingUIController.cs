/*
 * Runs a timed cooking minigame at a cooking station for one player, with one instance alive at a
 * time. Show replaces any older instance unless it is finishing, and Init claims the station,
 * blocks input and opens the recipe menu. Choosing a recipe builds the bars, reserves free pans,
 * takes the ingredients and starts a countdown. After the countdown, each frame ticks a
 * CookingMinigameState with the right mouse button until it reports a result, and FinishRoutine
 * shows the outcome, updates the pans, reports to CookingMinigameManager and closes. Cancelling,
 * walking away, a timed-out prompt and exceptions leave through HandleExit or Fail, and the
 * _finishing, _released and _failed flags keep each exit step from running twice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace CookingQTE
{
    public class CookingUIController : MonoBehaviour
    {
        /// <summary>
        /// Token from NetSync.Claim in Init; OnDestroy releases it, so every way the object dies
        /// gives the station back.
        /// </summary>
        private int _claim;
        /// <summary>
        /// IsOpen reads this; once Close destroys the object, Unity's overloaded null comparison
        /// makes it count as null again.
        /// </summary>
        private static CookingUIController _instance;
        private CookingStation _station;
        private Player _player;
        private List<CookingStation.ItemConversion> _recipes;
        private CookingStation.ItemConversion _selectedRecipe;

        private GameObject _canvasRoot;

        private CraftingMenu _menu;
        private GameObject _gamePanel;
        private RectTransform _targetZoneRect;
        private RectTransform _meatMarkerRect;
        private RectTransform _progressFillRect;
        private Text _resultText;

        /// <summary>
        /// Stays null before the countdown ends and again once a result is taken, and UpdateSafe
        /// reads null as "no input to process".
        /// </summary>
        private CookingMinigameState _state;
        /// <summary>
        /// The first pan of the batch, or -1 for none; it places the done or burnt effect and is
        /// the slot reported when the batch list is empty.
        /// </summary>
        private int _usedSlot = -1;
        private string _slotItemName = "";
        private CookingStation.Status _slotStatus = CookingStation.Status.NotDone;

        private bool _minigameStarted;
        /// <summary>
        /// Set by FinishRoutine; it makes Show refuse to replace this instance and UpdateSafe
        /// ignore further exit requests.
        /// </summary>
        private bool _finishing;
        /// <summary>
        /// Guards Safety.ReleaseInput, which both FinishRoutine and Close may reach.
        /// </summary>
        private bool _released;
        /// <summary>
        /// Minigame positions run 0 to 1 along the bar and map to pixels around its centre; a
        /// TargetCenter of 0.75 gives (0.75 - 0.5) * 420 = 105 px above centre.
        /// </summary>
        private const float BarPixelHeight = 420f;
        private const float BarPixelWidth = 40f;
        private const float ProgressBarWidth = 22f;
        private const float BarGap = 8f;
        private CountdownOverlay _countdown;
        private GhostHand _ghostHand;
        /// <summary>
        /// A separate simulation for the demo hand, so the real _state is never touched before play
        /// starts.
        /// </summary>
        private CookingMinigameState _ghostState;
        /// <summary>
        /// Station slot indexes for the whole batch, filled in StartMinigame; refunds, pan visuals
        /// and batch completion all walk this list.
        /// </summary>
        private readonly List<int> _allSlots = new List<int>();
        private int _wantQty = 1;
        internal static bool IsOpen { get { return _instance != null; } }
        /// <summary>
        /// Makes Fail run once even if Close itself throws again.
        /// </summary>
        private bool _failed;
        /// <summary>
        /// Set only when ingredients were actually removed, so Fail refunds nothing that was never
        /// taken.
        /// </summary>
        private bool _rawTaken;

        /// <summary>
        /// Counts the reserved pans but never drops below 1; an empty list still gives a batch of
        /// 1.
        /// </summary>
        private int Batch { get { return Mathf.Max(1, _allSlots.Count); } }

        /// <summary>
        /// Refuses while a result is being shown so the showcase and completion are not cut off;
        /// otherwise an older instance is destroyed and a fresh one built.
        /// </summary>
        public static void Show(CookingStation station, Player player, List<CookingStation.ItemConversion> recipes)
        {
            if (_instance != null && _instance._finishing) return;
            if (_instance != null) Destroy(_instance.gameObject);
            var go = new GameObject("CookingQTE_UI");
            _instance = go.AddComponent<CookingUIController>();
            _instance.Init(station, player, recipes);
        }

        /// <summary>
        /// The canvas must exist before the select panel, because the menu is parented under
        /// _canvasRoot.
        /// </summary>
        private void Init(CookingStation station, Player player, List<CookingStation.ItemConversion> recipes)
        {
            _station = station;
            _claim = NetSync.Claim(station);
            _player = player;
            _recipes = recipes;
            Safety.Block();
            BuildCanvas();
            BuildSelectPanel();
        }

        /// <summary>
        /// The scaler's 1920x1080 reference makes every pixel constant in this class reference
        /// units, and sorting order 500 draws the canvas above lower-ordered ones.
        /// </summary>
        private void BuildCanvas()
        {
            _canvasRoot = new GameObject("Canvas");
            _canvasRoot.transform.SetParent(transform, false);
            var canvas = _canvasRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 500;
            var scaler = _canvasRoot.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            _canvasRoot.AddComponent<GraphicRaycaster>();

            // An EventSystem is made only when the scene has none, and it is parented here so
            // destroying this object removes it too.
            if (EventSystem.current == null)
            {
                GameObject esGo = new GameObject("CookingQTE_EventSystem");
                esGo.transform.SetParent(transform, false);
                esGo.AddComponent<EventSystem>();
                esGo.AddComponent<StandaloneInputModule>();
            }
        }

        private void BuildSelectPanel()
        {
            var entries = new List<CraftingMenuEntry>();
            // how many pans are free: the number shown on each dish, and its biggest batch
            var free = _station != null ? Mathf.Min(BlowFireController.FreeSlots(_station).Count, Plugin.StationBatch != null ? Plugin.StationBatch.Value : 5) : 1;
            foreach (var rItem in _recipes)
            {
                var have = IngredientSource.Total(_player, rItem.m_from);
                // No free pan still offers a batch of 1; NoCost offers every free pan; otherwise
                // IngredientSource.MaxBatch bounds it within free.
                var can = free <= 0 ? 1 : (Easy.NoCost ? free : IngredientSource.MaxBatch(_player, rItem.m_from, free));
                // The row is enabled with at least one ingredient or under NoCost, and Tag keeps
                // the recipe so OnCraft can cast it back.
                var entry = new CraftingMenuEntry { Name = Localization.instance.Localize(rItem.m_to.m_itemData.m_shared.m_name), Icon = GetIcon(rItem.m_to), Enabled = have >= 1 || Easy.NoCost, Result = rItem.m_to, Difficulty = Tier.ColoredLabel(Tier.ForItemOrDefault(rItem.m_from)), Tag = rItem };
                entry.MaxBatch = Mathf.Max(1, can);
                // Have takes the larger of the real count and the batch size, so a NoCost batch
                // still shows as covered.
                entry.Requirements.Add(new CraftingRequirement { Item = rItem.m_from, Need = 1, Have = Mathf.Max(have, can) });
                entries.Add(entry);
            }

            _menu = CraftingMenu.Create(_canvasRoot.transform, Localization.instance.Localize(_station.m_name), null, L.T("menu.cook"), entries, _station.GetComponent<Piece>() != null ? _station.GetComponent<Piece>().m_icon : null, 0);
            // The quantity is read before OnRecipeChosen destroys the menu, and any exception goes
            // to Fail rather than leaving input blocked.
            _menu.OnCraft = e => { try { _wantQty = _menu != null ? _menu.Quantity : 1; OnRecipeChosen((CookingStation.ItemConversion)e.Tag); } catch (Exception ex) { Fail(ex); } };
            _menu.OnCancel = Close;
            // Kept hidden until PlaceMenuNextFrame positions it, so it never shows at a wrong
            // place.
            _menu.Root.SetActive(false);
            // Safety.Guard routes an exception inside the coroutine to Fail.
            StartCoroutine(Safety.Guard(PlaceMenuNextFrame(), Fail));
        }

        // One frame later, when the screen size is settled.
        private IEnumerator PlaceMenuNextFrame()
        {
            yield return null;
            // The menu may already be gone if the player chose or cancelled within that frame.
            if (_menu == null || _menu.Root == null) yield break;
            _menu.Place((RectTransform)_canvasRoot.transform);
            _menu.Root.SetActive(true);
        }

        /// <summary>
        /// The menu is destroyed before the game panel is built, and the real state only appears
        /// after the countdown that StartMinigame starts.
        /// </summary>
        private void OnRecipeChosen(CookingStation.ItemConversion recipe)
        {
            _selectedRecipe = recipe;
            Tier.BeginItem(recipe.m_from);

            if (_menu != null) _menu.Destroy();
            _menu = null;

            BuildGamePanel();
            StartMinigame();
        }
        
        /// <summary>
        /// The panel sits 280 px right of centre, 400 by 420; the target bar stands at x = -30 and
        /// the progress bar at x = 0.
        /// </summary>
        private void BuildGamePanel()
        {
            _gamePanel = new GameObject("GamePanel");
            _gamePanel.transform.SetParent(_canvasRoot.transform, false);
            var rt = _gamePanel.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(280f, 0f);
            rt.sizeDelta = new Vector2(400f, BarPixelHeight);

            const float offset = -30f;

            // TARGET
            var meatBar = CreateImage(_gamePanel.transform, new Color(0.08f, 0.07f, 0.06f, 0.85f), new Vector2(BarPixelWidth, BarPixelHeight), new Vector2(offset, 0f));
            UIFactory.StyleTrack(meatBar);
            // This starting height lasts only until UpdateVisuals, which sizes the zone from
            // TargetHalfHeight every frame.
            var greenGo = CreateImage(meatBar.transform, new Color(0.3f, 0.85f, 0.3f, 0.75f), new Vector2(34f, 92.4f), Vector2.zero);
            _targetZoneRect = greenGo.GetComponent<RectTransform>();

            var tierSprite = GetIcon(_selectedRecipe.m_from);
            var meatGo = CreateImage(meatBar.transform, Color.white, new Vector2(34f, 34f), Vector2.zero);
            var meatImg = meatGo.GetComponent<Image>();
            if (tierSprite != null) { meatImg.sprite = tierSprite; meatImg.preserveAspect = true; }
            else meatImg.color = new Color(0.8f, 0.3f, 0.2f, 1f);
            _meatMarkerRect = meatGo.GetComponent<RectTransform>();

            // PROGRESS
            var progBar = CreateImage(_gamePanel.transform, new Color(0.08f, 0.07f, 0.06f, 0.85f), new Vector2(ProgressBarWidth, BarPixelHeight), Vector2.zero);
            UIFactory.StyleTrack(progBar);
            var fillGo = CreateImage(progBar.transform, new Color(0.85f, 0.72f, 0.28f, 1f), new Vector2(16f, 0f), Vector2.zero);
            _progressFillRect = fillGo.GetComponent<RectTransform>();
            // Bottom anchor and pivot make a taller sizeDelta grow the fill upward from 3 px above
            // the bar's floor.
            _progressFillRect.anchorMin = new Vector2(0.5f, 0f);
            _progressFillRect.anchorMax = new Vector2(0.5f, 0f);
            _progressFillRect.pivot = new Vector2(0.5f, 0f);
            _progressFillRect.anchoredPosition = new Vector2(0f, 3f);

            // Below the bars: y = -(420 / 2) - 8 - 20 = -238.
            var fireGo = CreateImage(_gamePanel.transform, Color.white, new Vector2(38f, 38f), new Vector2(0f, -(BarPixelHeight / 2f) - BarGap - 20f));
            var fireImg = fireGo.GetComponent<Image>();
            var firePieceIcon = GetPieceIcon("fire_pit");
            if (firePieceIcon != null) { fireImg.sprite = firePieceIcon; fireImg.preserveAspect = true; }
            else fireImg.color = new Color(0.95f, 0.55f, 0.15f, 1f);

            var iconSprite = GetIcon(_selectedRecipe.m_to);
            if (iconSprite != null)
            {
                // Above the bars, between them: x = -30 / 2 = -15, y = 210 + 8 + 28 = 246.
                var itemGo = CreateImage(_gamePanel.transform, Color.white, new Vector2(46f, 46f), new Vector2(offset / 2f, (BarPixelHeight / 2f) + BarGap + 28f));
                var itemImg = itemGo.GetComponent<Image>();
                itemImg.sprite = iconSprite;
                itemImg.preserveAspect = true;
            }

            var resGo = new GameObject("ResultText");
            resGo.transform.SetParent(_gamePanel.transform, false);
            _resultText = resGo.AddComponent<Text>();
            _resultText.font = UIFactory.DefaultFont;
            _resultText.fontSize = 34;
            _resultText.fontStyle = FontStyle.Bold;
            _resultText.alignment = TextAnchor.MiddleCenter;
            _resultText.color = UnityEngine.Color.white;
            _resultText.text = "";
            var resRt = resGo.GetComponent<RectTransform>();
            // Under the fire icon: x = -15 - 120 = -135, y = -210 - 8 - 62 = -280.
            resRt.anchoredPosition = new Vector2(offset / 2f - 120f, -(BarPixelHeight / 2f) - BarGap - 62f);
            resRt.sizeDelta = new Vector2(320f, 60f);
        }

        private void StartMinigame()
        {
            // one pan per ingredient, as far as the station has free pans
            _allSlots.Clear();
            var batchLimit = 1;
            if (_station != null)
            {
                var stationFree = BlowFireController.FreeSlots(_station);
                // With 4 free pans and a wanted quantity of 3, takeCount is 3; with no free pan it
                // is still 1.
                var takeCount = Mathf.Min(Mathf.Max(1, stationFree.Count), Mathf.Max(1, _wantQty));
                // If ingredients cover only 2 of those 3, batchLimit becomes 2 and only the first
                // two free pans are added below.
                batchLimit = Easy.NoCost ? takeCount : Mathf.Max(1, IngredientSource.MaxBatch(_player, _selectedRecipe.m_from, takeCount));
                for (int q = 0; q < batchLimit && q < stationFree.Count; q++) _allSlots.Add(stationFree[q]);
                // Recounted from the pans actually reserved, so the amount taken matches the pans;
                // with no free pan the list is empty and this is 1.
                batchLimit = Mathf.Max(1, _allSlots.Count);
            }

            // Take's result decides _rawTaken, so a failed take records no pending refund.
            if (!Easy.NoCost && IngredientSource.Take(_player, _selectedRecipe.m_from, batchLimit))
            {
                _rawTaken = true;
                Pending.Set(_player, _selectedRecipe.m_from, batchLimit);     // to give back if the game is closed
            }

            if (_station != null)
            {
                // Falls back to StationCalls.GetFreeSlot only when the list came out empty.
                _usedSlot = _allSlots.Count > 0 ? _allSlots[0] : StationCalls.GetFreeSlot(_station);
                if (_usedSlot != -1)
                {
                    if (_allSlots.Count == 0) _allSlots.Add(_usedSlot);
                    _slotItemName = _selectedRecipe.m_from.name;
                    _slotStatus = CookingStation.Status.NotDone;
                    ApplySlotVisual();
                    // Pans 0 and 2 give 1 | 4 = 5.
                    int m = 0; foreach (var s in _allSlots) m |= 1 << s;     // a bit for every pan of the batch
                    NetSync.SetMeat(_slotItemName, _usedSlot, m);
                }
            }
            // The countdown, not this method, creates _state and so lets play begin.
            StartCoroutine(Safety.Guard(CountdownRoutine(), Fail));
        }

        // A hand that shows how the minigame is played while the prompt waits for the click
        private void TickGhost(float dt)
        {
            // The demo runs only while the prompt waits for its click, the real game has not
            // started and the ghost hand is enabled; otherwise the hand is hidden and its
            // simulation dropped.
            if (_state != null || _countdown == null || !_countdown.Waiting || !GhostHand.Enabled || _meatMarkerRect == null || _selectedRecipe == null)
            {
                if (_ghostHand != null && _ghostHand.Visible) _ghostHand.Hide();
                _ghostState = null;
                return;
            }
            if (_ghostHand == null) _ghostHand = new GhostHand(_canvasRoot.transform);
            // A demo round that has ended is replaced, so the hand keeps looping.
            if (_ghostState == null || _ghostState.Result != MinigameResult.InProgress)
                _ghostState = new CookingMinigameState(_selectedRecipe.m_cookTime);
            var s = _ghostState;
            // It predicts 0.30 s ahead and holds while that lands below the target; position 0.4
            // at velocity 0.5 gives 0.55, so against a centre of 0.6 it holds.
            bool hold = s.MeatPosition + s.MeatVelocity * 0.30f < s.TargetCenter;
            s.Tick(dt, hold);
            // The demo drives the real bars; once _state exists this branch is skipped and the
            // real game redraws them.
            UpdateVisuals(s);
            var panel = _meatMarkerRect.parent as RectTransform;
            _ghostHand.Set(panel, new Vector2(80f, -105f), hold);
            _ghostHand.SetHint(L.T("cooking.keep_green"));
        }

        private IEnumerator CountdownRoutine()
        {
            // the prompt, the countdown and the music ducking live in one shared piece
            _countdown = new CountdownOverlay(_canvasRoot.transform, _gamePanel != null ? _gamePanel.GetComponent<RectTransform>().anchoredPosition : Vector2.zero);
            // _state stays null until the countdown ends, so UpdateSafe ignores input before then.
            // A timed-out countdown also reaches this point, but UpdateSafe already exits through
            // HandleExit on TimedOut.
            yield return _countdown.Run(3);
            // The recipe's cook time feeds the real state, the same way as the demo state.
            _state = new CookingMinigameState(_selectedRecipe.m_cookTime);
            _minigameStarted = true;
        }
        
        private void Update()
        {
            try { UpdateSafe(); }
            catch (Exception e) { Fail(e); }     // a dead minigame must not leave the player with no controls
        }

        /// <summary>
        /// The order matters: player gone, then exit requests, then menu and visuals, and only with
        /// a live state the input, so nothing is simulated after an exit.
        /// </summary>
        private void UpdateSafe()
        {
            if (PlayerAnim.Gone(_player)) { Close(); return; }   // the player died: close without a debuff
            // While finishing these are ignored, so a cancel cannot interrupt the result.
            if (Safety.CancelPressed || Safety.TooFar(_player, _station) || (_countdown != null && _countdown.TimedOut))
            {
                if (!_finishing) { MenuReturn.NoteCancel(); HandleExit(); return; }
            }

            if (_menu != null) _menu.Tick();

            // Reapplied every frame so the pans keep showing the food during play.
            ApplySlotVisual();
            TickGhost(Time.deltaTime);
            if (_state == null) return;

            // The right mouse button is held to push the meat; CookingMinigameState decides what
            // holding does.
            bool holding = Input.GetMouseButton(1);
            _state.Tick(Time.deltaTime, holding);
            UpdateVisuals(_state);

            // the sizzling plays only while the meat is over the green zone
            if (Mathf.Abs(_state.MeatPosition - _state.TargetCenter) <= _state.TargetHalfHeight)
                Sfx.Play(SfxKind.Sizzle, 0.35f, 0.08f);

            if (_state.Result != MinigameResult.InProgress)
            {
                StartCoroutine(Safety.Guard(FinishRoutine(_state.Result), Fail));
                // Cleared right away so FinishRoutine starts only once for this result.
                _state = null; 
            }
        }

        /// <summary>
        /// Before a recipe there is nothing to undo; before play starts the ingredients come back;
        /// during play leaving counts as Burnt, which FinishRoutine may still turn into a refund.
        /// </summary>
        private void HandleExit()
        {
            if (_selectedRecipe == null) { Close(); return; }
            if (!_minigameStarted) { RefundRawItem(); Close(); return; }
            _state = null;    // so Update stops after this
            StartCoroutine(Safety.Guard(FinishRoutine(MinigameResult.Burnt), Fail));
        }
        /// <summary>
        /// Pending is cleared first so the same ingredients are not returned twice; NoCost took
        /// nothing, so it returns nothing.
        /// </summary>
        private void RefundRawItem()
        {
            Pending.Clear(_player);
            if (Easy.NoCost) return;
            var itemName = _selectedRecipe.m_from.name;
            if (_station != null && _usedSlot != -1)
            {
                // One raw item per pan of the batch is spawned at its slot.
                foreach (var slot in _allSlots) StationCalls.SpawnItem(_station, itemName, slot, _player.transform.position, false);
                return;
            }
            // Without a station pan, a single item is dropped one unit above the player instead.
            var prefab = ObjectDB.instance.GetItemPrefab(itemName);
            if (prefab == null) return;
            var pos = _player.transform.position + Vector3.up;
            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            var id = go.GetComponent<ItemDrop>();
            ItemDrop.OnCreateNew(id, false);
        }

        // ---------- VISUALS ----------
        private void ApplySlotVisual()
        {
            // Nothing to draw until a pan and an item name exist.
            if (_station == null || _usedSlot == -1 || string.IsNullOrEmpty(_slotItemName)) return;
            foreach (var ix in _allSlots) StationCalls.SetSlotVisual(_station, ix, _slotItemName, true, _slotStatus);
        }

        private void UpdateVisuals(CookingMinigameState st)
        {
            float targetPixelPos = (st.TargetCenter - 0.5f) * BarPixelHeight;
            _targetZoneRect.anchoredPosition = new Vector2(0f, targetPixelPos);
            _targetZoneRect.sizeDelta = new Vector2(34f, st.TargetHalfHeight * 2f * BarPixelHeight);

            float meatPixelPos = (st.MeatPosition - 0.5f) * BarPixelHeight;
            _meatMarkerRect.anchoredPosition = new Vector2(0f, meatPixelPos);

            // 414 is the bar's 420 px less the 3 px inset at each end, so a Progress of 1 stops 3
            // px below the top.
            _progressFillRect.sizeDelta = new Vector2(16f, 414 * st.Progress); 
        }

        private IEnumerator FinishRoutine(MinigameResult result)
        {
            _finishing = true;
            // Input is released at once, so the player can move while the result is shown.
            if (!_released) { _released = true; Safety.ReleaseInput(); }
            Pending.Clear(_player);     // the raw food is used up one way or the other
            var foodBiome = Biomes.OfItem(_selectedRecipe.m_from);

            // No Burnt Jerky: a miss gives the raw food back, not charred jerky.
            if (result == MinigameResult.Burnt && Mastery.NoBurn(foodBiome))
            {
                _gamePanel.SetActive(false);
                ResultShowcase.Show(UIFactory.GetItemIcon(_selectedRecipe.m_from), L.T("blowfire.not_burned_ingredients_refunded"),
                    ShowcaseTier.Refund, new Color(1f, 1f, 1f, 0.5f));
                Mastery.TellSaved(foodBiome);
                RefundRawItem();
                yield return new ResultSkip().Wait(1.4f);
                Close();
                yield break;
            }

            // A Chef's Kiss may give half of the ingredients back, by the biome's mastery.
            bool halfBack = result == MinigameResult.Perfect && Mastery.HalfBack(foodBiome);
            if (result == MinigameResult.Perfect)
                Mastery.OnCooked(foodBiome, UIFactory.GetItemIcon(_selectedRecipe.m_to), true);
            if (halfBack) Mastery.GiveHalfBack(_player, foodBiome, new List<KeyValuePair<ItemDrop, int>> { new KeyValuePair<ItemDrop, int>(_selectedRecipe.m_from, Batch) });

            _resultText.text = ResultLabel(result);
            _resultText.color = ResultColor(result);
            _gamePanel.SetActive(false);

            switch (result)
            {
                // The Perfect showcase amount comes from CauldronRecipes.KissAmount with the batch
                // as both arguments.
                case MinigameResult.Perfect: ResultShowcase.Show(_selectedRecipe.m_to, CauldronRecipes.KissAmount(Batch, Batch), ShowcaseTier.Perfect); break;
                case MinigameResult.Success: ResultShowcase.Show(_selectedRecipe.m_to, Batch, ShowcaseTier.Good); break;
                case MinigameResult.Burnt: ResultShowcase.ShowPrefab(CookingMinigameManager.GetBurntItemName(_station), Batch, ShowcaseTier.Burnt); break;
            }

            // Show the result on the station pan, using its sound.
            if (_station != null && _usedSlot != -1)
            {
                // The effect plays once, at the first pan only, while ApplySlotVisual updates
                // every pan of the batch.
                var pos = _station.m_slots[_usedSlot].position;
                if (result == MinigameResult.Burnt)
                {
                    _slotItemName = CookingMinigameManager.GetBurntItemName(_station);
                    _slotStatus = CookingStation.Status.Burnt;
                    _station.m_overcookedEffect.Create(pos, Quaternion.identity, null, 1f, -1, default(ZDOID));
                }
                else
                {
                    _slotItemName = _selectedRecipe.m_to.name;
                    _slotStatus = CookingStation.Status.Done;
                    _station.m_doneEffect.Create(pos, Quaternion.identity, null, 1f, -1, default(ZDOID));
                }
                ApplySlotVisual();
            }

            yield return new ResultSkip().Wait(1.4f);     // a click ends it early
            // The manager gets a copy of the pan list, so it holds its own list.
            if (_allSlots.Count <= 0) CookingMinigameManager.Instance.OnMinigameComplete(_station, _usedSlot, _player, _selectedRecipe, result);
            else CookingMinigameManager.Instance.OnMinigameCompleteBatch(_station, new List<int>(_allSlots), _player, _selectedRecipe, result);
            // Hands MenuReturn the station, the player and the cooked item's prefab name before
            // this object closes.
            MenuReturn.Request(_station, _player, _selectedRecipe.m_to.gameObject.name);
            Close();
        }

        /// <summary>
        /// Perfect uses a fixed label; the other results are looked up through L.T.
        /// </summary>
        private string ResultLabel(MinigameResult r)
        {
            switch (r) {
                case MinigameResult.Perfect: return "Chef's Kiss!";
                case MinigameResult.Success: return L.T("cooking.cooked");
                case MinigameResult.Burnt: return L.T("cooking.burned");
                default: return "";
            }
        }

        private Color ResultColor(MinigameResult r)
        {
            switch (r) {
                case MinigameResult.Perfect: return UnityEngine.Color.yellow;
                case MinigameResult.Success: return UnityEngine.Color.white;
                case MinigameResult.Burnt: return UnityEngine.Color.gray;
                default: return UnityEngine.Color.white;
            }
        }

        // A bug in here means a minigame that can no longer be finished, and a player with working input blocked.
        private void Fail(Exception e)
        {
            if (_failed) return;
            _failed = true;
            Safety.LogError("Ocak", e);
            try { if (_rawTaken && !_finishing) RefundRawItem(); } catch { }
            try { Close(); } catch { UnityEngine.Object.Destroy(gameObject); }
        }

        /// <summary>
        /// Runs on every destruction, including when Show replaces an older instance, so the claim
        /// is never kept.
        /// </summary>
        private void OnDestroy()
        {
            NetSync.Release(_claim);
        }

        /// <summary>
        /// Coroutines stop first so a running FinishRoutine cannot act after the pans are cleared;
        /// input is released at most once across FinishRoutine and Close.
        /// </summary>
        private void Close()
        {
            StopAllCoroutines();

            try
            {
                if (_station != null && _usedSlot != -1)
                {
                    _slotItemName = ""; // on cancel or close no food stays shown on any pan of the batch
                    foreach (var ix in _allSlots) StationCalls.SetSlotVisual(_station, ix, "", false, CookingStation.Status.NotDone);
                    StationCalls.SetSlotVisual(_station, _usedSlot, "", false, CookingStation.Status.NotDone);
                    _usedSlot = -1;
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[ChefsKiss] Ocak kapanırken: " + e.Message); }

            if (!_released) { _released = true; Safety.ReleaseInput(); }
            UnityEngine.Object.Destroy(gameObject);
        }

        /// <summary>
        /// The item's first icon, or null when the item or its icon list is missing or empty.
        /// </summary>
        private Sprite GetIcon(ItemDrop item) { if (item == null) return null; Sprite[] icons = item.m_itemData.m_shared.m_icons; if (icons != null && icons.Length > 0) return icons[0]; return null; }

        /// <summary>
        /// Null when the scene is not ready, the prefab is unknown or it has no Piece.
        /// </summary>
        private Sprite GetPieceIcon(string prefabName) { if (ZNetScene.instance == null) return null; var go = ZNetScene.instance.GetPrefab(prefabName); if (go == null) return null; var p = go.GetComponent<Piece>(); return p != null ? p.m_icon : null; }

        private void AddOutline(GameObject go, UnityEngine.Color color) { var o = go.AddComponent<Outline>(); o.effectColor = color; o.effectDistance = new Vector2(2, -2); }
        private GameObject CreatePanel(Transform parent, Vector2 size) { return CreateImage(parent, new UnityEngine.Color(0.05f, 0.05f, 0.05f, 0.45f), size, Vector2.zero); }
        /// <summary>
        /// Adding the Image gives the object its RectTransform, which is then sized and placed
        /// relative to the parent's centre.
        /// </summary>
        private GameObject CreateImage(Transform parent, UnityEngine.Color color, Vector2 size, Vector2 anchoredPos) { var go = new GameObject("Image"); go.transform.SetParent(parent, false); var img = go.AddComponent<Image>(); img.color = color; var rt = go.GetComponent<RectTransform>(); rt.sizeDelta = size; rt.anchoredPosition = anchoredPos; return go; }
    }
}
