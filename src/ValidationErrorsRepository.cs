/*
 * Keeps ValidationError records in one public list field, which starts out empty.
 */
using System.Collections.Generic;

namespace ObvoNex
{
    class ValidationErrorsRepository
    {
        public List<ValidationError> _validationErrorsList = new List<ValidationError>();
    }
}
