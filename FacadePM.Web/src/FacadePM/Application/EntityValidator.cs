using System.ComponentModel.DataAnnotations;

namespace FacadePM.Application;

/// <summary>
/// Runs an entity's data annotations and its own Validate rules, as the pages' EditForm does, and
/// throws one <see cref="InvalidOperationException"/> holding every message.
/// </summary>
internal static class EntityValidator
{
    public static void Validate(object item)
    {
        var results = new List<ValidationResult>();
        if (!Validator.TryValidateObject(item, new ValidationContext(item), results, validateAllProperties: true))
            throw new InvalidOperationException(string.Join(" ", results.Select(result => result.ErrorMessage)));
    }
}
