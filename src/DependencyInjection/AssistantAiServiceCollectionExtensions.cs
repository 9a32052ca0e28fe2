/*
 * Binds four option groups from the Assistant configuration sections and checks three of them at
 * registration time, so bad settings throw while services are being added rather than on first
 * use. The AI section decides whether Gemini is wired in at all. When neither the intent nor the
 * narrator provider is Gemini, only the options are registered. Otherwise the token limits, API
 * key and model name are checked, shared settings and a typed HTTP client are added, and the
 * chosen roles are switched to the Gemini implementations.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using PririVel.Abstractions.Application;
using PririVel.Infrastructure.AI;
using PririVel.Options;

namespace PririVel.DependencyInjection;

/// <summary>
/// Registers assistant options and, when configured, the Gemini-backed assistant services.
/// </summary>
public static class AssistantAiServiceCollectionExtensions
{
    public static IServiceCollection AddAssistantAi(this IServiceCollection services, IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        var budgetSection = configuration.GetSection("Assistant:Budgets");
        // Configure binds lazily for IOptions consumers, so the extra Get builds a throwaway copy
        // just to run Validate now; a missing section falls back to the defaults, which must also
        // pass.
        services.Configure<AssistantBudgetOptions>(budgetSection);
        (budgetSection.Get<AssistantBudgetOptions>() ?? new AssistantBudgetOptions()).Validate();

        var actionSection = configuration.GetSection("Assistant:Actions");
        services.Configure<AssistantActionOptions>(actionSection);
        (actionSection.Get<AssistantActionOptions>() ?? new AssistantActionOptions()).Validate();

        var conversationSection = configuration.GetSection("Assistant:Conversations");
        services.Configure<AssistantConversationOptions>(conversationSection);
        (conversationSection.Get<AssistantConversationOptions>() ?? new AssistantConversationOptions()).Validate();

        var aiSection = configuration.GetSection("Assistant:AI");
        services.Configure<AssistantAiOptions>(aiSection);
        var aiOptions = aiSection.Get<AssistantAiOptions>() ?? new AssistantAiOptions();

        // Both calls run before the early return, so an undefined provider value throws even when
        // Gemini is not used.
        var useGeminiIntent = Validate(aiOptions.IntentProvider, "IntentProvider");
        var useGeminiNarrator = Validate(aiOptions.NarratorProvider, "NarratorProvider");
        if (!useGeminiIntent && !useGeminiNarrator)
        {
            return services;
        }

        // Limits are 16–1024 for intent and 16–2048 for narrator, and both are checked even if
        // only one role uses Gemini; for example, a narrator value of 4096 throws.
        if (aiOptions.IntentMaxOutputTokens is < 16 or > 1024
            || aiOptions.NarratorMaxOutputTokens is < 16 or > 2048)
        {
            throw new InvalidOperationException("Assistant:AI max output tokens are out of range.");
        }

        var apiKey = configuration["Gemini:ApiKey"];
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("Gemini:ApiKey is required when an Assistant:AI provider is set to Gemini.");
        }

        // A non-blank Assistant:AI:GeminiModel wins; an empty or whitespace value falls back to
        // Gemini:Model.
        var model = string.IsNullOrWhiteSpace(aiOptions.GeminiModel) ? configuration["Gemini:Model"] : aiOptions.GeminiModel;
        if (!GeminiAssistantSettings.IsValidModel(model))
        {
            throw new InvalidOperationException("Assistant:AI:GeminiModel (or Gemini:Model) must be a valid Gemini model name when an Assistant:AI provider is set to Gemini.");
        }

        services.AddSingleton(new GeminiAssistantSettings(apiKey, model));
        services.AddHttpClient<GeminiAssistantClient>(client =>
        {
            // This lambda runs when a client is created, so a malformed Gemini:BaseAddress throws
            // then, not during registration.
            client.BaseAddress = new Uri(configuration["Gemini:BaseAddress"] ?? GeminiAssistantClient.DefaultBaseAddress);
            client.Timeout = TimeSpan.FromSeconds(15);
        });

        if (useGeminiIntent)
        {
            // Replace removes the first existing registration for the interface and adds this one.
            // A default registered after this call would be added later and win on resolve, so
            // this must run after the defaults.
            services.Replace(ServiceDescriptor.Scoped<IAssistantIntentModel, GeminiAssistantIntentModel>());
        }

        if (useGeminiNarrator)
        {
            services.Replace(ServiceDescriptor.Scoped<IAssistantNarrator, GeminiAssistantNarrator>());
        }

        return services;
    }

    /// <summary>
    /// Throws for values not defined in the enum, such as a cast integer, and returns true only for
    /// Gemini.
    /// </summary>
    private static bool Validate(AssistantAiProvider provider, string role)
    {
        if (!Enum.IsDefined(provider))
        {
            throw new InvalidOperationException("Assistant:AI:" + role + " is not a supported provider.");
        }

        return provider == AssistantAiProvider.Gemini;
    }
}
