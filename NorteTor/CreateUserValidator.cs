/*
 * Workflow activity validator that adds no rules of its own and returns exactly what the base
 * ActivityValidator reports.
 */
using System.Workflow.ComponentModel.Compiler;

namespace NorteTor
{
    public class CreateUserValidator: ActivityValidator
    {
        public override ValidationErrorCollection ValidateProperties(ValidationManager manager, object obj)
        {
            return base.ValidateProperties(manager, obj);
        }
    }
}
