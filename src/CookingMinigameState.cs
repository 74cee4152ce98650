/*
 * Simulates a hold-to-rise bar. Each Tick first moves an oscillating target zone, then pushes the
 * meat marker up or down, then fills or drains Progress depending on whether the marker is inside
 * the zone. Progress starts at 0.5. Reaching 0 gives Burnt. Reaching 1 gives Perfect if the marker
 * never left the zone, otherwise Success. Once Result leaves InProgress, later Ticks do nothing.
 */
using UnityEngine;

namespace CookingQTE;

public class CookingMinigameState
{
    private float _oscillationTime;

    private const float OscillationCenter = 0.5f;
    private const float OscillationRange = 0.30f;
    /// <summary>
    /// This is re-evaluated on every read, so a change in Tier's value takes effect mid-game.
    /// </summary>
    private static float OscillationSpeed => Tier.Speed(0.9f);

    public float TargetCenter = OscillationCenter;
    public float TargetHalfHeight = 0.11f;

    // Fast rise, slower fall — RMB is power-up, release lets gravity pull you down
    public float MeatVelocity = 0f;
    public const float RiseAcceleration = 1.4f;
    public const float FallAcceleration = 1.0f;
    public const float MaxVelocity = 0.8f;

    public float MeatPosition = OscillationCenter;
    public float Progress = 0.5f;

    public readonly float FillRate;
    public readonly float DrainRate;

    public bool EverLeftTarget;
    public MinigameResult Result = MinigameResult.InProgress;

    public CookingMinigameState(float cookTimeSeconds)
    {
        // Example: a 10 s cook time gives minTime 5, FillRate 0.1/s and DrainRate 0.09/s. Staying
        // in the zone from the start then takes 5 s to fill. A 4 s cook time still uses the 3 s
        // floor.
        float minTime = Mathf.Max(3f, cookTimeSeconds / 2f);
        TargetHalfHeight = Tier.Tol(0.11f);
        if (Easy.On)
        {
            minTime = 1.5f;
            // A half-height of 0.5 pins TargetCenter at 0.5, and every position in [0,1] then
            // counts as inside the zone.
            TargetHalfHeight = 0.5f;
        }
        FillRate = 0.5f / minTime;
        DrainRate = FillRate * 0.9f;
    }

    public void Tick(float deltaTime, bool rmbHeld)
    {
        if (Result != MinigameResult.InProgress)
            return;

        UpdateTarget(deltaTime);

        float accel = rmbHeld ? RiseAcceleration : -FallAcceleration;
        // Starting from rest, holding the button reaches the 0.8 velocity cap after about 0.57 s.
        MeatVelocity = Mathf.Clamp(MeatVelocity + accel * deltaTime, -MaxVelocity, MaxVelocity);

        MeatPosition = Mathf.Clamp01(MeatPosition + MeatVelocity * deltaTime);

        // Stop velocity at bounds so it doesn't slam into the ceiling
        if (MeatPosition <= 0f || MeatPosition >= 1f)
            MeatVelocity *= 0.2f;
        // The zone edge is inclusive.
        if (Mathf.Abs(MeatPosition - TargetCenter) <= TargetHalfHeight)
        {
            Progress += FillRate * deltaTime;
        }
        else
        {
            Progress -= DrainRate * deltaTime;
            EverLeftTarget = true;
        }

        Progress = Mathf.Clamp01(Progress);

        // Burnt is checked first, so a single frame can never end both ways.
        if (Progress <= 0f)
        {
            Result = MinigameResult.Burnt;
            return;
        }

        if (Progress >= 1f)
        {
            Result = EverLeftTarget ? MinigameResult.Success : MinigameResult.Perfect;
        }
    }

    private void UpdateTarget(float deltaTime)
    {
        _oscillationTime += deltaTime * OscillationSpeed;
        // Before the clamp the swing keeps the center within 0.2 to 0.8. The clamp only changes
        // anything when TargetHalfHeight exceeds 0.2.
        float swing = Mathf.Sin(_oscillationTime);
        // Clamp to keep target within valid bounds
        TargetCenter = Mathf.Clamp(OscillationCenter + swing * OscillationRange, TargetHalfHeight, 1f - TargetHalfHeight);
    }
}
