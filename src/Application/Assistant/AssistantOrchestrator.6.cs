namespace PririVel.Application.Assistant;

public sealed partial class AssistantOrchestrator
{
}
