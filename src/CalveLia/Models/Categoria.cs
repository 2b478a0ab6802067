/*
 * Category record holding an id, a name, an optional icon and an active flag that starts true.
 */
namespace CalveLia.Models;

public class Categoria
{
    public int Id { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string? Icono { get; set; }
    public bool Activo { get; set; } = true;
}
