/*
 * Builds drop-down option lists for the script edit dialog, one from a parameter's options with
 * its current preview value marked selected, one from the two condition operators.
 */
using VulcanShared.Model;
using Venus;
using Venus.Controls;

namespace VulcanShared.Controls.Dialogs.Settings;

public partial class AiScriptEditDialog : VenusComponentBase, IAsyncDisposable
{
    private enum Tab { Instructions, Parameters }
    private enum EditorMode { Visual, Code }

    private IEnumerable<Venus.Controls.SelectDropDownControl.SelectOption<object>> GetParameterOptions(AiScriptParameter param)
    {
        // Without a stored preview value the first option counts as selected; the empty fallback
        // matters only when there are no options, and then nothing is yielded.
        var selectedValue = _previewValues.GetValueOrDefault(param.Id, param.Options.FirstOrDefault() ?? "");
        foreach (var option in param.Options)
        {
            yield return new Venus.Controls.SelectDropDownControl.SelectOption<object>(option, option, null)
            {
                IsSelected = option == selectedValue
            };
        }
    }

    /// <summary>
    /// Only Equals and NotEquals are offered, so any other operator leaves both unselected.
    /// </summary>
    private static IEnumerable<Venus.Controls.SelectDropDownControl.SelectOption<object>> GetOperatorOptions(ConditionOperator currentOperator)
    {
        yield return new Venus.Controls.SelectDropDownControl.SelectOption<object>("=", "Equals", null)
        {
            IsSelected = currentOperator == ConditionOperator.Equals
        };
        yield return new Venus.Controls.SelectDropDownControl.SelectOption<object>("≠", "NotEquals", null)
        {
            IsSelected = currentOperator == ConditionOperator.NotEquals
        };
    }
}
