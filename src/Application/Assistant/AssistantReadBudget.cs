using PririVel.Domain.Assistant;

namespace PririVel.Application.Assistant;

/// <summary>
/// The reads one turn may run: at most <c>maxReads</c> (at least one), each counted per tool.
/// </summary>
internal sealed class AssistantReadBudget
{
    private readonly int _maxReads;
    private int _used;

    public AssistantReadBudget(int maxReads) => _maxReads = Math.Max(1, maxReads);

    public bool TryCharge(AssistantTool tool)
    {
        if (_used >= _maxReads)
        {
            return false;
        }

        _used++;
        AssistantMetrics.ReadToolCalls.Add(1, new KeyValuePair<string, object?>("tool", tool.ToString()));
        return true;
    }
}
