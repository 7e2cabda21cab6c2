/*
 * Gets and sets an object value for each option definition.
 */
using TordaTia.Sdk;

namespace TordaTia.Core;

public interface IOptionValues
{
    object? GetValue(OptionDefinition option);

    bool SetValue(OptionDefinition option, object? value);
}
