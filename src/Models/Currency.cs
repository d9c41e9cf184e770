/*
 * A currency with a text code and a name, and no numeric id.
 */
namespace Backend.Models;

public class Currency
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}
