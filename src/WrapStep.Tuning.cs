using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    public partial class WrapStep : IMinigameStep, IGhostDemo
    {
        public const int FlapCount = 2;

        /// <summary>
        /// A released flap folded less than this fraction animates back to open and stays undone,
        /// so it can be grabbed again.
        /// </summary>
        const float FoldMinToStay = 0.4f;   // bu orandan az katlanıp bırakılan kapak geri açılır
        /// <summary>
        /// Pixels of upward drag in the overlay's local space that add a full roll; roll per frame
        /// is drag divided by this.
        /// </summary>
        const float DragPerRoll = 520f;     // bu kadar yukarı sürükleyince sarma tamamlanır
        /// <summary>
        /// Fraction of LooseSpeed above which the hand tints as a warning; above 1 it turns to the
        /// bad colour.
        /// </summary>
        const float WarnSpeed = 0.75f;      // hız sınırının bu oranını geçince el uyarı rengine döner
        const float SheetLengthFraction = 0.62f;    // tabanın uzun kenarı oyun tabanına göre
        const float SheetMaxWidthFraction = 0.55f;  // toplam genişliğin görünür alana sığması için tavan
        const float CenterWidthRatio = 0.8f;        // ortadaki şeridin genişliği sayfa boyuna göre
        const float FlapRatio = 0.32f;              // her kapağın genişliği orta şeride göre
        const float ThickRatio = 0.014f;            // kalınlık uzunluğa göre
        const float LayerGap = 0.35f;               // üst ve alt katman arasındaki aralık, kalınlığa göre
        /// <summary>
        /// The vertex columns are FlapSeg + CenterSeg + FlapSeg segments wide.
        /// </summary>
        const int CenterSeg = 6;
        const int FlapSeg = 3;
        const int SegZ = 44;
        const float PieceSizeRatio = 0.5f;  // dolgunun uzun kenarı orta şeride göre
        const float CornerLength = 1.3f;            // köşe yuvarlamasının boyu kapak genişliğine göre
        const float CornerMin = 0.12f;              // en ucun sıkışma ölçüsü
        internal const float TexWorld = 0.25f;      // dokunun bir tekrarı kaç birim tutar

        /// <summary>
        /// One point per kept piece plus two fold points make up MaxQuestions, so this count also
        /// sets the maximum score.
        /// </summary>
        public static int PieceCount { get { return Easy.I(Tier.Count(2, 3, 4), 1); } }
        public static int MaxQuestions { get { return 2 + PieceCount; } }
        static float FoldTolerance { get { return Easy.F(Tier.Tol(0.18f), 2f); } }
        /// <summary>
        /// The config value is floored at 0.05 so a zero or negative setting cannot make every roll
        /// throw out the filling.
        /// </summary>
        static float LooseSpeed { get { float c = Plugin.WrapLooseSpeed == null ? 0.35f : Plugin.WrapLooseSpeed.Value;
            return Easy.F(Tier.Tol(Mathf.Max(0.05f, c)), 100f); } }
        static float TimeLimit { get { return Easy.F(15f, 120f); } }
        /// <summary>
        /// Must stay below TimeLimit; the time bar's gold mark sits at 1 - GoldTime / TimeLimit.
        /// </summary>
        static float GoldTime { get { return Easy.F(10f, 100f); } }
        const int TexSize = 32;
        const float TexContrast = 0.06f;
        const float CameraPitch = 62f;
        const float ViewFill = 0.6f;
        const float CameraBlend = 0.6f;
        const float FoldAnimSpeed = 5f;
        const float PopTime = 0.6f;
        const float PopArc = 0.5f;
        const float ResultItemScale = 2.5f;

        const float AreaSize = 420f;
        const float AreaY = -10f;
        const float HandSize = 44f;
        const int Dashes = 10;
        const float ArrowSize = 46f;
    }
}
