/*
 * Decides which follow-up emails an admin can send a user and builds the HTML for each one.
 * ListTriggerDescriptors pairs each trigger key with a template key. EvaluateTrigger applies the
 * rule for one template key to a candidate snapshot at a time the caller supplies, and returns a
 * flag and a short reason text. GetLastTemplateSentUtc picks that template's last-sent time from
 * the snapshot, so that IsPaceBlocked can apply both the global and the per-template cooldowns.
 * BuildTemplatePresets renders the subject and body for a profile and appends a tracked link to
 * each body, and AppendAdditionalNote can add an encoded note after that. The class holds no
 * mutable state, so its methods can be called in any order.
 */
using System.Net;

namespace PririVel.Application.Communication;

/// <summary>
/// Every rule and template is keyed by the same thirteen lowercase template keys. Adding a template
/// means adding a matching case in EvaluateTrigger, GetLastTemplateSentUtc, BuildTemplatePresets
/// and AppendTrackedCallToAction.
/// </summary>
public sealed class AdminCommunicationPolicyService
{
    /// <summary>
    /// Minimum gap after any email to the same user. IsPaceBlocked checks it before the
    /// per-template gap.
    /// </summary>
    public TimeSpan GlobalEmailCooldown => TimeSpan.FromHours(48);
    /// <summary>
    /// Minimum gap before the same template may go to the same user again. It is far longer than
    /// the global gap, so it decides pacing for repeats of one template.
    /// </summary>
    public TimeSpan TemplateEmailCooldown => TimeSpan.FromDays(14);

    /// <summary>
    /// A new list is built on each call. For four entries the trigger key differs from the template
    /// key (feedback-engaged, onboard-company-new, reactivation, no-company-stalled).
    /// EvaluateTrigger and GetLastTemplateSentUtc match on the TemplateKey value, so callers must
    /// pass that key and not TriggerKey.
    /// </summary>
    public IReadOnlyList<AdminCommunicationTriggerDescriptor> ListTriggerDescriptors()
    {
        return
        [
            new AdminCommunicationTriggerDescriptor
            {
                TriggerKey = "feedback-engaged",
                TemplateKey = "feedback",
                Label = "Pedido de feedback",
                Description = "Utilizadores com uso real recente para recolher feedback com contexto."
            },
            new AdminCommunicationTriggerDescriptor
            {
                TriggerKey = "onboard-company-new",
                TemplateKey = "onboard-company",
                Label = "Completar onboarding",
                Description = "Registados recentemente sem empresa configurada."
            },
            new AdminCommunicationTriggerDescriptor
            {
                TriggerKey = "reactivation",
                TemplateKey = "we-miss-you",
                Label = "Reativação",
                Description = "Utilizadores sem login há várias semanas."
            },
            new AdminCommunicationTriggerDescriptor
            {
                TriggerKey = "plan-optimization",
                TemplateKey = "plan-optimization",
                Label = "Otimização de plano",
                Description = "Volume/escala que sugere revisão de plano."
            },
            new AdminCommunicationTriggerDescriptor
            {
                TriggerKey = "data-quality",
                TemplateKey = "data-quality",
                Label = "Qualidade de dados",
                Description = "Volume recente com taxa de falha elevada."
            },
            new AdminCommunicationTriggerDescriptor
            {
                TriggerKey = "first-value",
                TemplateKey = "first-value",
                Label = "Primeiro valor gerado",
                Description = "Primeiras faturas/recibos carregados com tração inicial."
            },
            new AdminCommunicationTriggerDescriptor
            {
                TriggerKey = "low-usage",
                TemplateKey = "low-usage",
                Label = "Baixa utilização",
                Description = "Conta ativa com pouca utilização documental."
            },
            new AdminCommunicationTriggerDescriptor
            {
                TriggerKey = "month-close",
                TemplateKey = "month-close",
                Label = "Fecho mensal",
                Description = "Teve atividade no mês anterior e ainda não no mês atual."
            },
            new AdminCommunicationTriggerDescriptor
            {
                TriggerKey = "accountant-ready",
                TemplateKey = "accountant-ready",
                Label = "Pronto para contabilista",
                Description = "Volume documental já relevante para fecho e partilha."
            },
            new AdminCommunicationTriggerDescriptor
            {
                TriggerKey = "feature-education",
                TemplateKey = "feature-education",
                Label = "Educação de funcionalidade",
                Description = "Já usa a plataforma mas ainda sem Drive ligado."
            },
            new AdminCommunicationTriggerDescriptor
            {
                TriggerKey = "growth-trigger",
                TemplateKey = "growth-trigger",
                Label = "Crescimento da conta",
                Description = "Sinais de aceleração de volume e expansão de uso."
            },
            new AdminCommunicationTriggerDescriptor
            {
                TriggerKey = "no-company-stalled",
                TemplateKey = "no-company",
                Label = "Sem empresa configurada",
                Description = "Conta antiga sem empresa criada."
            },
            new AdminCommunicationTriggerDescriptor
            {
                TriggerKey = "consistency",
                TemplateKey = "consistency",
                Label = "Consistência de uso",
                Description = "Utilização recorrente para reforçar hábito mensal."
            }
        ];
    }

    /// <summary>
    /// Returns (false, empty) for any key it does not know and for every failed rule, so an empty
    /// reason always comes with false. The key is trimmed and lowercased first, so " Feedback "
    /// matches. A null key throws before any rule runs. All ages and idle spans are measured from
    /// nowUtc as passed in, not from the system clock.
    /// </summary>
    public (bool eligible, string reason) EvaluateTrigger(
        string templateKey,
        AdminCommunicationCandidateSnapshot c,
        DateTimeOffset nowUtc)
    {
        switch (templateKey.Trim().ToLowerInvariant())
        {
            // Needs activity and a recent visit together. With 3 invoices and 2 receipts (5
            // documents) and a last login 10 days before nowUtc, the user is eligible. A user who
            // never logged in is never eligible here.
            case "feedback":
            {
                var docs = c.TotalInvoices + c.TotalReceipts;
                var recentLogin = c.LastLoginUtc.HasValue && (nowUtc - c.LastLoginUtc.Value).TotalDays <= 30;
                if (docs >= 5 && recentLogin)
                    return (true, $"{docs} documento(s) e login recente.");
                return (false, string.Empty);
            }
            // Targets new accounts with no company, during their first seven days only. After
            // that, the no-company case takes over.
            case "onboard-company":
            {
                var ageDays = (nowUtc - c.CreatedUtc).TotalDays;
                // Math.Max keeps the displayed day count at 0 if CreatedUtc is later than nowUtc.
                // An account created 3.6 days ago shows 3.
                if (c.CompaniesCount == 0 && ageDays <= 7)
                    return (true, $"Conta criada há {Math.Max(0, (int)Math.Floor(ageDays))} dia(s), sem empresa.");
                return (false, string.Empty);
            }
            // Needs at least one company, so accounts with no company are left to the onboarding
            // cases.
            case "we-miss-you":
            {
                // A missing login is treated as endlessly idle. A user with a company who never
                // logged in therefore passes the 21-day test.
                var idleDays = c.LastLoginUtc.HasValue ? (nowUtc - c.LastLoginUtc.Value).TotalDays : double.MaxValue;
                if (c.CompaniesCount > 0 && idleDays >= 21)
                    return (true, $"Sem login há {Math.Floor(idleDays)} dia(s).");
                return (false, string.Empty);
            }
            case "plan-optimization":
            {
                var docs = c.TotalInvoices + c.TotalReceipts;
                // Any one of the three signals is enough. One company with 50 documents in total
                // but 40 in the last 30 days qualifies through the last condition.
                if (c.CompaniesCount >= 2 || docs >= 120 || c.DocumentsLast30Days >= 40)
                    return (true, $"Empresas: {c.CompaniesCount}, documentos 30d: {c.DocumentsLast30Days}.");
                return (false, string.Empty);
            }
            case "data-quality":
            {
                // Below 8 recent documents the failure rate is not judged, so one failure out of
                // two uploads never triggers this email.
                if (c.DocumentsLast30Days < 8)
                    return (false, string.Empty);
                // Decimal division keeps the fraction that integer division would drop. For 2
                // failures out of 10 the rate is 0.2 and the user is eligible. For 1 out of 8 it
                // is 0.125 and the user is not.
                var failRate = c.DocumentsLast30Days == 0 ? 0 : (decimal)c.FailedLast30Days / c.DocumentsLast30Days;
                if (failRate >= 0.15m)
                    return (true, $"Falhas 30d: {c.FailedLast30Days}/{c.DocumentsLast30Days}.");
                return (false, string.Empty);
            }
            // Looks for an early, small start: between 1 and 5 documents in total, both ends
            // included, within 30 days of account creation. A sixth document or day 31 ends
            // eligibility.
            case "first-value":
            {
                var docs = c.TotalInvoices + c.TotalReceipts;
                var ageDays = (nowUtc - c.CreatedUtc).TotalDays;
                if (docs >= 1 && docs <= 5 && ageDays <= 30)
                    return (true, $"{docs} documento(s) desde criação recente.");
                return (false, string.Empty);
            }
            // Looks for an account that has a company and still logs in, but has few documents
            // after its first two weeks.
            case "low-usage":
            {
                var docs = c.TotalInvoices + c.TotalReceipts;
                var ageDays = (nowUtc - c.CreatedUtc).TotalDays;
                // A missing login becomes double.MaxValue. That fails the 30-day check below, so
                // users who never logged in are excluded here.
                var idleDays = c.LastLoginUtc.HasValue ? (nowUtc - c.LastLoginUtc.Value).TotalDays : double.MaxValue;
                // All four conditions must hold. An account 20 days old, with one company, 2
                // documents and a login 5 days ago, is eligible.
                if (c.CompaniesCount > 0 && docs <= 3 && ageDays >= 15 && idleDays <= 30)
                    return (true, $"Uso baixo: {docs} documento(s) total.");
                return (false, string.Empty);
            }
            // Checked only late in the month, and only for users who uploaded last month but not
            // yet this month.
            case "month-close":
            {
                // The day of the month is read from nowUtc with whatever offset that value
                // carries. Days 1 to 19 always return false.
                if (nowUtc.Day < 20)
                    return (false, string.Empty);
                // The month counts are used as the snapshot gives them. A user with 12 documents
                // last month and 0 this month is eligible.
                if (c.DocumentsPreviousMonth > 0 && c.DocumentsCurrentMonth == 0)
                    return (true, $"Sem documentos este mês (mês anterior: {c.DocumentsPreviousMonth}).");
                return (false, string.Empty);
            }
            case "accountant-ready":
            {
                // Needs both a large total and recent activity. 40 documents in total but only 2
                // in the last 30 days does not qualify.
                var docs = c.TotalInvoices + c.TotalReceipts;
                if (docs >= 30 && c.DocumentsLast30Days >= 5)
                    return (true, $"Volume acumulado: {docs} documento(s).");
                return (false, string.Empty);
            }
            // Looks for users who have companies and at least one document, where none of the
            // companies has Drive connected.
            case "feature-education":
            {
                var docs = c.TotalInvoices + c.TotalReceipts;
                if (c.CompaniesCount > 0 && c.DriveConnectedCompaniesCount == 0 && docs >= 1)
                    return (true, "Sem Google Drive ligado nas empresas.");
                return (false, string.Empty);
            }
            // This case has no local variables, so it needs no braces. Either 25 recent documents
            // or 3 companies is enough.
            case "growth-trigger":
                if (c.DocumentsLast30Days >= 25 || c.CompaniesCount >= 3)
                    return (true, $"Crescimento: docs 30d {c.DocumentsLast30Days}, empresas {c.CompaniesCount}.");
                return (false, string.Empty);
            // Uses "> 7" against the onboarding case's "<= 7". A company-less account therefore
            // matches exactly one of those two rules at any given nowUtc.
            case "no-company":
            {
                var ageDays = (nowUtc - c.CreatedUtc).TotalDays;
                if (c.CompaniesCount == 0 && ageDays > 7)
                    return (true, $"Sem empresa após {Math.Floor(ageDays)} dia(s).");
                return (false, string.Empty);
            }
            // Looks for a steady pace: between 4 and 25 documents in 30 days and a login within
            // the last week. At exactly 25 recent documents, growth-trigger matches as well.
            case "consistency":
            {
                var idleDays = c.LastLoginUtc.HasValue ? (nowUtc - c.LastLoginUtc.Value).TotalDays : double.MaxValue;
                var docs = c.DocumentsLast30Days;
                if (docs >= 4 && docs <= 25 && idleDays <= 7)
                    return (true, $"Ritmo consistente: {c.DocumentsLast30Days} docs nos últimos 30 dias.");
                return (false, string.Empty);
            }
            // Unknown keys, including trigger keys that differ from template keys, land here.
            default:
                return (false, string.Empty);
        }
    }

    /// <summary>
    /// Uses the same normalization as EvaluateTrigger. An unknown key returns null, which
    /// IsPaceBlocked reads as "never sent", so no per-template cooldown applies.
    /// </summary>
    public DateTimeOffset? GetLastTemplateSentUtc(AdminCommunicationCandidateSnapshot c, string templateKey)
    {
        return templateKey.Trim().ToLowerInvariant() switch
        {
            "feedback" => c.LastFeedbackEmailSentUtc,
            "onboard-company" => c.LastOnboardCompanyEmailSentUtc,
            "we-miss-you" => c.LastWeMissYouEmailSentUtc,
            "plan-optimization" => c.LastPlanOptimizationEmailSentUtc,
            "data-quality" => c.LastDataQualityEmailSentUtc,
            "first-value" => c.LastFirstValueEmailSentUtc,
            "low-usage" => c.LastLowUsageEmailSentUtc,
            "month-close" => c.LastMonthCloseEmailSentUtc,
            "accountant-ready" => c.LastAccountantReadyEmailSentUtc,
            "feature-education" => c.LastFeatureEducationEmailSentUtc,
            "growth-trigger" => c.LastGrowthTriggerEmailSentUtc,
            "no-company" => c.LastNoCompanyEmailSentUtc,
            "consistency" => c.LastConsistencyEmailSentUtc,
            _ => null
        };
    }

    /// <summary>
    /// Both checks use a strict "&lt;". A send exactly 48 hours after the last email is allowed. A
    /// last send at 09:00 two days earlier blocks until 09:00, and a null timestamp skips its
    /// check.
    /// </summary>
    public bool IsPaceBlocked(
        DateTimeOffset nowUtc,
        DateTimeOffset? lastAnySentUtc,
        DateTimeOffset? lastTemplateSentUtc)
    {
        if (lastAnySentUtc.HasValue && nowUtc < lastAnySentUtc.Value.Add(GlobalEmailCooldown))
            return true;
        if (lastTemplateSentUtc.HasValue && nowUtc < lastTemplateSentUtc.Value.Add(TemplateEmailCooldown))
            return true;
        return false;
    }

    /// <summary>
    /// Builds all thirteen presets in one pass. The keys match the template keys used by
    /// EvaluateTrigger, so callers can pick the preset that matches an eligible template.
    /// </summary>
    public List<AdminCommunicationTemplatePreset> BuildTemplatePresets(AdminCommunicationProfileSnapshot profile)
    {
        // A blank or whitespace name is replaced by the fallback greeting word. The body greeting
        // then shows that word in place of a name.
        var displayName = string.IsNullOrWhiteSpace(profile.Name)
            ? "Olá"
            : profile.Name.Trim();
        // Only the body uses the HTML-encoded name. Subject templates use the unencoded
        // displayName.
        var firstName = WebUtility.HtmlEncode(displayName);

        // Only the company and invoice counts from the profile reach the bodies. The feedback and
        // first-value texts use them.
        var companies = profile.CompaniesCount;
        var invoices = profile.TotalInvoices;

        List<AdminCommunicationTemplatePreset> presets =
        [
            new AdminCommunicationTemplatePreset
            {
                // Bodies are verbatim interpolated strings ($@), so line breaks are kept as typed
                // and any literal brace in the HTML would have to be doubled.
                Key = "feedback",
                Label = "Pedido de feedback",
                Description = "Perceber o que está a correr bem e o que deve melhorar.",
                SubjectTemplate = $"{displayName}, gostávamos de ouvir a sua opinião sobre o Fiscal Records",
                BodyHtmlTemplate =
$@"<p>Olá {firstName},</p>
<p>Antes de mais, obrigado por utilizar o Fiscal Records.</p>
<p>
Vemos que já tem <strong>{companies} empresa(s)</strong> associada(s), com
<strong>{invoices} fatura(s)</strong> processados.
</p>
<p>
Queremos melhorar a sua experiência e, por isso, gostávamos de saber:
</p>
<ul>
<li>O que considera mais útil no sistema?</li>
<li>O que ainda lhe dá trabalho no dia a dia?</li>
<li>E que melhoria gostaria de ver primeiro?</li>
</ul>
<p>Se preferir, responda diretamente a este email com o seu feedback.</p>
<p>Obrigado pelo seu tempo.</p>
<p>Cumprimentos,<br />Jalrero Mivovel<br />Founder e Diretor de Operações<br />jalrero.mivovel@fiscalrecords.example</p>"
            },
            new AdminCommunicationTemplatePreset
            {
                Key = "onboard-company",
                Label = "Completar onboarding",
                Description = "Incentivar o registo/configuração de empresa para começar a organizar documentos.",
                SubjectTemplate = $"{displayName}, falta pouco para começar a organizar as suas faturas",
                BodyHtmlTemplate =
$@"<p>Olá {firstName},</p>
<p>
Notámos que ainda não configurou sua(s) empresa(s).
</p>
<p>
Para tirar o máximo partido da plataforma, sugerimos completar essa configuração:
</p>
<ol>
<li>validar os dados da empresa,</li>
<li>carregar as primeiras faturas.</li>
</ol>
<p>
Assim que terminar estes passos, a organização das faturas fica muito mais rápida e previsível.
</p>
<p>Cumprimentos,<br />Jalrero Mivovel<br />Founder e Diretor de Operações<br />jalrero.mivovel@fiscalrecords.example</p>"
            },
            new AdminCommunicationTemplatePreset
            {
                Key = "we-miss-you",
                Label = "Reativação",
                Description = "Contacto quando o utilizador está sem atividade recente.",
                SubjectTemplate = $"{displayName}, já temos saudades suas no Fiscal Records",
                BodyHtmlTemplate =
$@"<p>Olá {firstName},</p>
<p>
Faz algum tempo desde o último acesso.
</p>
<p>
O Fiscal Records pode ajudá-lo a retomar a rotina de organização de despesas da sua empresa.
</p>
<p>Aceda a https://app.fiscalrecords.example e tire proveito da plataforma.</p>
<p>Cumprimentos,<br />Jalrero Mivovel<br />Founder e Diretor de Operações<br />jalrero.mivovel@fiscalrecords.example</p>"
            },
            new AdminCommunicationTemplatePreset
            {
                Key = "plan-optimization",
                Label = "Otimização de plano",
                Description = "Orientação de plano de acordo com volume e utilização.",
                SubjectTemplate = $"{displayName}, recomendação para otimizar o seu plano Fiscal Records",
                BodyHtmlTemplate =
$@"<p>Olá {firstName},</p>
<p>
Com base na sua utilização atual queremos garantir que está no plano mais ajustado ao seu volume.
</p>
<p>
Se pretende aumentar capacidade, adicionar mais empresas ou melhorar o controlo operacional,
podemos recomendar a configuração mais adequada.
</p>
<p>Se fizer sentido, responda a este email e enviamos uma sugestão objetiva para o seu caso.</p>
<p>Cumprimentos,<br />Jalrero Mivovel<br />Founder e Diretor de Operações<br />jalrero.mivovel@fiscalrecords.example</p>"
            },
            new AdminCommunicationTemplatePreset
            {
                Key = "data-quality",
                Label = "Qualidade de dados",
                Description = "Ajudar a organizar as faturas.",
                SubjectTemplate = $"{displayName}, vamos melhorar a organização das suas faturas?",
                BodyHtmlTemplate =
$@"<p>Olá {firstName},</p>
<p>
Queremos ajudá-lo a organizar as suas despesas com um processo rápido e seguro de digitalização das suas faturas.
</p>
<p>
Aceda a https://app.fiscalrecords.example e tire proveito da plataforma.
</p>
<p>Cumprimentos,<br />Jalrero Mivovel<br />Founder e Diretor de Operações<br />jalrero.mivovel@fiscalrecords.example</p>"
            },
            new AdminCommunicationTemplatePreset
            {
                Key = "first-value",
                Label = "Primeiro valor gerado",
                Description = "Reforçar quando o utilizador já começou a usar e mostrar valor.",
                SubjectTemplate = $"{displayName}, já começou a organizar as suas faturas",
                BodyHtmlTemplate =
$@"<p>Olá {firstName},</p>
<p>
Já vemos atividade na sua conta com <strong>{invoices} fatura(s)</strong> processada(s).
</p>
<p>
A partir deste ponto, o ganho está na consistência: quanto mais documentos adicionar,
mais controlo terá sobre as despesas da sua empresa.
</p>
<p>
Se mantiver este ritmo, rapidamente terá tudo organizado por mês e pronto para o contabilista.
</p>
<p>Cumprimentos,<br />Jalrero Mivovel<br />Founder e Diretor de Operações<br />jalrero.mivovel@fiscalrecords.example</p>"
            },
            new AdminCommunicationTemplatePreset
            {
                Key = "low-usage",
                Label = "Baixa utilização",
                Description = "Incentivar uso quando há pouca atividade.",
                SubjectTemplate = $"{displayName}, ainda pode tirar mais proveito do Fiscal Records",
                BodyHtmlTemplate =
$@"<p>Olá {firstName},</p>
<p>
O maior benefício da plataforma surge quando centraliza todas as suas faturas num único sítio.
</p>
<p>
Se quiser, comece por adicionar apenas os documentos deste mês.
</p>
<p>
É um passo simples que já melhora bastante a organização.
</p>
<p>Cumprimentos,<br />Jalrero Mivovel<br />Founder e Diretor de Operações<br />jalrero.mivovel@fiscalrecords.example</p>"
            },
            new AdminCommunicationTemplatePreset
            {
                Key = "month-close",
                Label = "Fecho mensal",
                Description = "Lembrar o utilizador de fechar o mês.",
                SubjectTemplate = $"{displayName}, já organizou as faturas deste mês?",
                BodyHtmlTemplate =
$@"<p>Olá {firstName},</p>
<p>
Estamos no final do mês e este é o melhor momento para garantir que tudo está organizado.
</p>
<p>
Verifique se já carregou todas as faturas e recibos para evitar retrabalho mais tarde.
</p>
<p>
Manter esta rotina mensal facilita muito o envio para o contabilista.
</p>
<p>Cumprimentos,<br />Jalrero Mivovel<br />Founder e Diretor de Operações<br />jalrero.mivovel@fiscalrecords.example</p>"
            },
            new AdminCommunicationTemplatePreset
            {
                Key = "accountant-ready",
                Label = "Pronto para contabilista",
                Description = "Reforçar valor quando já há volume relevante.",
                SubjectTemplate = $"{displayName}, já pode enviar tudo ao seu contabilista",
                BodyHtmlTemplate =
$@"<p>Olá {firstName},</p>
<p>
Com o volume atual de documentos, já tem informação suficiente organizada
para partilhar com o seu contabilista.
</p>
<p>
Isso reduz trocas de emails e pedidos de última hora.
</p>
<p>
Se precisar, podemos ajudá-lo a estruturar esse envio.
</p>
<p>Cumprimentos,<br />Jalrero Mivovel<br />Founder e Diretor de Operações<br />jalrero.mivovel@fiscalrecords.example</p>"
            },
            new AdminCommunicationTemplatePreset
            {
                Key = "feature-education",
                Label = "Educação de funcionalidade",
                Description = "Apresentar funcionalidades que o utilizador ainda não usa.",
                SubjectTemplate = $"{displayName}, sabia que pode automatizar ainda mais?",
                BodyHtmlTemplate =
$@"<p>Olá {firstName},</p>
<p>
Muitos utilizadores começam apenas com upload de faturas, mas existem formas de automatizar ainda mais.
</p>
<p>
Pode, por exemplo, centralizar movimentos e facilitar a conciliação.
</p>
<p>
Se quiser, explicamos como aplicar isso no seu caso.
</p>
<p>Cumprimentos,<br />Jalrero Mivovel<br />Founder e Diretor de Operações<br />jalrero.mivovel@fiscalrecords.example</p>"
            },
            new AdminCommunicationTemplatePreset
            {
                Key = "growth-trigger",
                Label = "Crescimento da conta",
                Description = "Quando o utilizador aumenta volume ou empresas.",
                SubjectTemplate = $"{displayName}, a sua utilização está a crescer",
                BodyHtmlTemplate =
$@"<p>Olá {firstName},</p>
<p>
A sua conta tem vindo a crescer em volume de documentos e utilização.
</p>
<p>
Este é normalmente o momento em que a organização faz mais diferença no dia a dia.
</p>
<p>
Se quiser otimizar ainda mais o controlo, podemos sugerir boas práticas.
</p>
<p>Cumprimentos,<br />Jalrero Mivovel<br />Founder e Diretor de Operações<br />jalrero.mivovel@fiscalrecords.example</p>"
            },
            new AdminCommunicationTemplatePreset
            {
                Key = "no-company",
                Label = "Sem empresa configurada",
                Description = "Utilizador registado mas sem empresa.",
                SubjectTemplate = $"{displayName}, falta configurar a sua empresa",
                BodyHtmlTemplate =
$@"<p>Olá {firstName},</p>
<p>
Ainda não tem nenhuma empresa configurada na plataforma.
</p>
<p>
Esse é o primeiro passo para começar a organizar as suas faturas.
</p>
<p>
Leva menos de um minuto e desbloqueia todas as funcionalidades.
</p>
<p>Cumprimentos,<br />Jalrero Mivovel<br />Founder e Diretor de Operações<br />jalrero.mivovel@fiscalrecords.example</p>"
            },
            new AdminCommunicationTemplatePreset
            {
                Key = "consistency",
                Label = "Consistência de uso",
                Description = "Reforçar hábito de uso contínuo.",
                SubjectTemplate = $"{displayName}, manter a rotina faz toda a diferença",
                BodyHtmlTemplate =
$@"<p>Olá {firstName},</p>
<p>
A organização das faturas funciona melhor quando é feita de forma contínua.
</p>
<p>
Pequenos registos frequentes evitam acumulação e erros.
</p>
<p>
Se mantiver este hábito, o controlo financeiro torna-se muito mais simples.
</p>
<p>Cumprimentos,<br />Jalrero Mivovel<br />Founder e Diretor de Operações<br />jalrero.mivovel@fiscalrecords.example</p>"
            }
        ];

        // Each body is rewritten in place after the list is built, so the call-to-action sentence
        // and tracked link are always the last block of every preset.
        foreach (var p in presets)
            p.BodyHtmlTemplate = AppendTrackedCallToAction(p.BodyHtmlTemplate, p.Key);

        // The returned list holds mutable presets, so later changes by a caller do not affect the
        // next call, which builds new ones.
        return presets;
    }

    /// <summary>
    /// Returns bodyHtml unchanged when the note is null, empty or whitespace. Applied to a preset
    /// body, the note ends up after the tracked link.
    /// </summary>
    public string AppendAdditionalNote(string bodyHtml, string additionalNote)
    {
        var body = bodyHtml;
        if (!string.IsNullOrWhiteSpace(additionalNote))
        {
            // Encoding runs before the newline swap, so markup typed into the note is escaped
            // while the inserted line breaks stay real tags. Only "\n" is replaced.
            var safeNote = WebUtility.HtmlEncode(additionalNote.Trim()).Replace("\n", "<br />");
            // The raw string uses a single $, so {safeNote} is interpolated and the quotes in the
            // style attribute need no escaping. The leading blank line separates the note from the
            // existing HTML.
            body += $"""

<p style="margin-top:16px;">
  <strong>Nota adicional da equipa Fiscal Records:</strong><br />
  {safeNote}
</p>
""";
        }

        return body;
    }

    /// <summary>
    /// The key is lowercased but not trimmed. The preset keys are already lowercase literals.
    /// "feedback" has no case of its own and gets the default sentence.
    /// </summary>
    private static string AppendTrackedCallToAction(string bodyHtml, string templateKey)
    {
        // The URL is built from the same key, so every preset's link carries its own campaign tag.
        var trackedUrl = BuildTrackedCtaUrl(templateKey);
        var action = templateKey.ToLowerInvariant() switch
        {
            "onboard-company" => "Comece por completar a configuração e carregar os primeiros documentos.",
            "we-miss-you" => "Retome hoje a organização das suas faturas com poucos minutos.",
            "plan-optimization" => "Abra a conta e responda a este email para receber uma recomendação objetiva de plano.",
            "data-quality" => "Abra a plataforma para rever e melhorar a qualidade dos seus documentos.",
            "first-value" => "Continue este ritmo para consolidar a organização mensal.",
            "low-usage" => "Adicione já os documentos deste mês para ganhar tração.",
            "month-close" => "Feche o mês agora e evite retrabalho com o contabilista.",
            "accountant-ready" => "Entre na plataforma e prepare o envio para o contabilista.",
            "feature-education" => "Aceda para explorar funcionalidades de automação adicionais.",
            "growth-trigger" => "Entre para reforçar o controlo financeiro desta fase de crescimento.",
            "no-company" => "Configure a sua primeira empresa para desbloquear todo o fluxo.",
            "consistency" => "Mantenha a consistência com um registo rápido dos documentos mais recentes.",
            _ => "Aceda ao Fiscal Records para continuar."
        };

        // Appends a paragraph with the action sentence and a link that opens in a new tab.
        // rel="noopener noreferrer" stops the opened page from reaching back to this window
        // through window.opener.
        return bodyHtml + $"""

<p>
{action}
</p>
<p>
  <a href="{trackedUrl}" target="_blank" rel="noopener noreferrer">Abrir Fiscal Records</a>
</p>
""";
    }

    /// <summary>
    /// A blank key becomes "general". Otherwise the key is trimmed and lowercased, and campaign and
    /// utm_id are both built from it. For "month-close" they become "email-mkt-month-close" and the
    /// longer id that ends in the same key.
    /// </summary>
    private static string BuildTrackedCtaUrl(string contextKey)
    {
        var safeContext = string.IsNullOrWhiteSpace(contextKey)
            ? "general"
            : contextKey.Trim().ToLowerInvariant();
        var campaign = $"email-mkt-{safeContext}";
        var utmId = $"fiscal-records-email-mkt-{safeContext}";
        // utm_source and utm_medium are fixed, and campaign and id are URL-encoded. Lowercase
        // hyphenated keys come through the encoding unchanged.
        return $"https://app.fiscalrecords.example/?utm_source=fiscal-records-triggers&utm_medium=email&utm_campaign={WebUtility.UrlEncode(campaign)}&utm_id={WebUtility.UrlEncode(utmId)}";
    }
}
