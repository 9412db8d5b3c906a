using System.Linq;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;

namespace Nexus.Voice;

/// <summary>Identifiants du serveur et du salon entrés par un bénéficiaire avant ou pendant l’alliance.</summary>
public sealed record GuildVoiceTarget(string GuildId, string ChannelId)
{
    /// <summary>Valide l’entrée et retourne les snowflakes attendus par le SDK natif.</summary>
    public static ulong Snowflake(string value)
    {
        // Only 17 to 20 ASCII digits with no leading zero pass. A 20-digit value above
        // ulong.MaxValue fails TryParse and throws the same error.
        if (value is not { Length: >= 17 and <= 20 } || value[0] == '0' ||
            !value.All(char.IsAsciiDigit) ||
            !ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var id))
            throw new InvalidDataException("Identifiant Discord invalide. Utilisez « Copier l’identifiant » dans Discord.");
        return id;
    }

    public (ulong Guild, ulong Channel) Validate() => (Snowflake(GuildId), Snowflake(ChannelId));
}
