/*
 * Maps a tool-result JSON object to one fixed sentence in the caller's language. Describe reduces
 * the locale to its language code, picks that language's five messages or English ones, then tests
 * four boolean flags in a fixed order to choose one.
 */
using System.Text.Json.Nodes;

namespace Pins.AI.Runtime;

/// <summary>Localized one-line summaries of tool results.</summary>
public static class ToolResultText
{
    /// <summary>
    /// Every array keeps the same order (failure, stop, running, success, unconfirmed), because
    /// Describe indexes them 0 to 4; a new language must supply all five in that order.
    /// </summary>
    static readonly Dictionary<string, string[]> Text = new()
    {
        ["en"] = new[] { "The operation failed or was cancelled; check equipment status.", "Stop requested; verify equipment status.", "The operation is still running.", "The job completed successfully.", "Completion is not confirmed." },
        ["de"] = new[] { "Der Vorgang ist fehlgeschlagen oder wurde abgebrochen; Gerätestatus prüfen.", "Stopp angefordert; Gerätestatus prüfen.", "Der Vorgang läuft noch.", "Der Auftrag wurde erfolgreich abgeschlossen.", "Der Abschluss ist nicht bestätigt." },
        ["fr"] = new[] { "L’opération a échoué ou a été annulée ; vérifiez l’état du matériel.", "Arrêt demandé ; vérifiez l’état du matériel.", "L’opération est encore en cours.", "La tâche s’est terminée avec succès.", "La fin de l’opération n’est pas confirmée." },
        ["es"] = new[] { "La operación falló o se canceló; comprueba el estado del equipo.", "Parada solicitada; comprueba el estado del equipo.", "La operación sigue en curso.", "La tarea terminó correctamente.", "No se ha confirmado la finalización." },
        ["it"] = new[] { "L’operazione è fallita o è stata annullata; verifica lo stato dei dispositivi.", "Arresto richiesto; verifica lo stato dei dispositivi.", "L’operazione è ancora in corso.", "Il lavoro è stato completato correttamente.", "Il completamento non è confermato." },
        ["pt"] = new[] { "A operação falhou ou foi cancelada; verifica o estado do equipamento.", "Paragem solicitada; verifica o estado do equipamento.", "A operação ainda está em curso.", "A tarefa foi concluída com sucesso.", "A conclusão não está confirmada." },
        ["nl"] = new[] { "De handeling is mislukt of geannuleerd; controleer de apparaatstatus.", "Stop aangevraagd; controleer de apparaatstatus.", "De handeling loopt nog.", "De taak is succesvol afgerond.", "Voltooiing is niet bevestigd." },
        ["pl"] = new[] { "Operacja nie powiodła się lub została anulowana; sprawdź stan urządzeń.", "Zażądano zatrzymania; sprawdź stan urządzeń.", "Operacja nadal trwa.", "Zadanie zakończyło się pomyślnie.", "Zakończenie nie jest potwierdzone." },
        ["ja"] = new[] { "操作が失敗またはキャンセルされました。機器の状態を確認してください。", "停止を要求しました。機器の状態を確認してください。", "操作はまだ実行中です。", "ジョブは正常に完了しました。", "完了は確認されていません。" },
        ["zh"] = new[] { "操作失败或已取消；请检查设备状态。", "已请求停止；请检查设备状态。", "操作仍在运行。", "任务已成功完成。", "尚未确认完成。" },
    };

    /// <summary>Choose the language; priority is error, stop, poll, success, then unknown.</summary>
    public static string Describe(JsonObject result, string locale)
    {
        // Keeps only the text before the first hyphen or underscore, so "pt-BR" and "pt_BR" both
        // give "pt".
        var language = locale.Split('-', '_')[0];
        // The default comparer is case-sensitive, so "DE" or an unlisted code such as "ko" falls
        // back to English.
        var messages = Text.GetValueOrDefault(language) ?? Text["en"];
        // The first flag that is present and true wins; {stopRequested:true,
        // completionConfirmed:true} yields 1. A flag holding a non-boolean value makes GetValue
        // throw.
        var index = result["isError"]?.GetValue<bool>() == true ? 0
            : result["stopRequested"]?.GetValue<bool>() == true ? 1
            : result["requiresPolling"]?.GetValue<bool>() == true ? 2
            : result["completionConfirmed"]?.GetValue<bool>() == true ? 3 : 4;
        // When no flag is true, including for an empty object, index 4 returns the unconfirmed
        // message.
        return messages[index];
    }
}
