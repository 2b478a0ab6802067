/*
 * Hashes passwords and PINs with PBKDF2-SHA256 at 100,000 iterations, a fresh 16-byte random salt
 * and a 32-byte key, stored as the prefix, hex salt and hex key joined by colons. Verification
 * splits the stored string, derives again with the saved salt and compares in constant time.
 */
using System.Security.Cryptography;

namespace CalveLia.Models;

public class Usuario
{
    // Claves y PIN se guardan como PBKDF2 con sal: "pbkdf2:sal:hash" en hexadecimal
    public const string PrefijoHash = "pbkdf2:";

    public int Id { get; set; }
    public string Username { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string NombreCompleto { get; set; } = string.Empty;
    public string Rol { get; set; } = "CAJERO";
    public string? Pin { get; set; }
    public bool Activo { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    public static string HashClave(string clave)
    {
        byte[] sal = RandomNumberGenerator.GetBytes(16);
        return PrefijoHash + Convert.ToHexString(sal) + ":" + Convert.ToHexString(Derivar(clave, sal));
    }

    public static bool VerificarClave(string clave, string? guardada)
    {
        var partes = guardada?.Split(':');
        // A null value, plain text without colons, or any other prefix gives false instead of
        // throwing; non-hex parts would still make FromHexString throw.
        if (partes is not { Length: 3 } || partes[0] + ":" != PrefijoHash) return false;
        return CryptographicOperations.FixedTimeEquals(Derivar(clave, Convert.FromHexString(partes[1])), Convert.FromHexString(partes[2]));
    }

    /// <summary>
    /// HashClave and VerificarClave both call this, so changing iterations, algorithm or length
    /// makes every stored hash fail.
    /// </summary>
    private static byte[] Derivar(string clave, byte[] sal) =>
        Rfc2898DeriveBytes.Pbkdf2(clave, sal, 100_000, HashAlgorithmName.SHA256, 32);
}
