/*
 * A named source that income entries refer to by SourceId.
 */
namespace Backend.Models;

public class IncomeSource
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}
