using System.Threading.Tasks;

namespace RiverBirch;

/// The system clipboard's text
public interface IClipboard
{
    Task SetTextAsync(string text);

    Task<string?> GetTextAsync();
}
