namespace Nexus.Voice;

/// <summary>Atténuation audio choisie par le partenaire grâce aux deux positions reçues.</summary>
public static class ProximityPolicy
{
    /// <summary>Le gain cesse immédiatement hors portée ou s’il est périmé/incohérent.</summary>
    public static float Gain(double distance, double range, TimeSpan age, bool sameSession)
    {
        if (!sameSession || age < TimeSpan.Zero || age > TimeSpan.FromSeconds(2) ||
            !double.IsFinite(distance) || !double.IsFinite(range) ||
            distance < 0 || range <= 0 || distance >= range)
            return 0;
        // The falloff is squared. Distance 5 in range 10 gives (1 − 0.5)² = 0.25, and distance 0
        // gives full gain.
        return (float)Math.Pow(1 - distance / range, 2);
    }
}
