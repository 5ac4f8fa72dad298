/*
 * Checks a site name against the characters forbidden by the CreateFlowViewModel behind the
 * binding.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace BrariNia.Modules.CreateFlow
{
    /// <summary>
    /// Refuses a new site name that holds one of the view model's InvalidSiteNameCharacters.
    /// </summary>
    public class SiteNameValidationRule : ValidationRule
    {
        /// <summary>
        /// This overload has no binding to reach the view model through, so it accepts every value.
        /// </summary>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo) => ValidationResult.ValidResult;

        public override ValidationResult Validate(object value, CultureInfo cultureInfo, BindingExpressionBase owner)
        {
            var invalid = ((owner as BindingExpression)?.DataItem as CreateFlowViewModel)?.InvalidSiteNameCharacters;
            // The name passes when the item is not a CreateFlowViewModel or the value is not a
            // string, because a null IndexOfAny compared with 0 is false.
            if (invalid != null && (value as string)?.IndexOfAny(invalid) >= 0)
            {
                return new ValidationResult(false, "A site name cannot hold any of " + string.Join(" ", invalid));
            }
            return ValidationResult.ValidResult;
        }
    }
}
