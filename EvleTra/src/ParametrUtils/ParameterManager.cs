using Autodesk.Revit.DB;
using System;

namespace EvleTra.ParametrUtils
{
    /// <summary>
    /// Provides utility methods for setting and copying parameter values on Revit elements.
    /// </summary>
    /// <remarks>This class is intended for use with Revit's API and supports string, integer, and double
    /// parameter types. It ensures that only writable parameters of the expected storage type are modified, and
    /// attempting to set values on read-only or incompatible parameters has no effect. Copying parameter values between
    /// elements requires that both elements have a parameter with the specified name and compatible storage types.
    /// Unsupported storage types will cause a NotImplementedException.</remarks>
    public class ParameterManager
    {
        /// <summary>
        /// Sets the value of a specified string parameter on a Revit element.
        /// </summary>
        /// <remarks>This method only sets the parameter if it exists, is writable, and has a string
        /// storage type. If any of these conditions are not met, the method has no effect.</remarks>
        /// <param name="el">The Revit element whose parameter is to be set. Must not be null.</param>
        /// <param name="pName">The name of the parameter to update. Cannot be null or empty.</param>
        /// <param name="pValue">The value to assign to the parameter. Can be an empty string but not null.</param>
        public void SetParameterValueAsStr(Element el, string pName, string pValue)
        {
            // A missing parameter, a read-only parameter or a non-string storage type leaves the
            // element unchanged and raises no error.
            Parameter param = el.LookupParameter(pName);
            StorageType? paramType = param?.StorageType;
            if (param != null && !param.IsReadOnly && StorageType.String == paramType)
            {
                // Like every Parameter.Set, this needs an open transaction on the element's
                // document. Both calls get the same text and their bool results are ignored, so a
                // rejected value goes unreported.
                param.Set(pValue);
                param.SetValueString(pValue);
            }
        }

        /// <summary>
        /// Copies the value of a specified parameter from one Revit element to another.
        /// </summary>
        /// <remarks>The method supports copying values for parameters of integer, double, and string
        /// types. If the target parameter is read-only or the source parameter has no value, no changes are made. An
        /// exception is thrown if the parameter uses an unsupported storage type.</remarks>
        /// <param name="fromElement">The element from which to copy the parameter value. Must contain a parameter with the specified name.</param>
        /// <param name="toElement">The element to which the parameter value will be copied. Must contain a writable parameter with the specified
        /// name and compatible storage type.</param>
        /// <param name="pName">The name of the parameter to copy. This parameter must exist on both elements with compatible storage types.</param>
        /// <exception cref="System.NotImplementedException">Thrown if the parameter's storage type is not supported for copying.</exception>
        public void CopyParameterValue(Element fromElement, Element toElement, string pName)
        {
            Parameter fromParam = fromElement.LookupParameter(pName);
            Parameter toParam= toElement.LookupParameter(pName);
            // A name missing on either element is a silent no-op. So is an unset source or a
            // read-only target, checked below.
            if (fromParam == null || toParam == null)
                return;

            if (!fromParam.HasValue || toParam.IsReadOnly)
                return;

            // Only the target's storage type is checked, and the source is read with the matching
            // accessor. Both parameters need the same storage type for the copied value to mean
            // anything.
            StorageType toType = toParam.StorageType;

            switch (toType)
            {
                // None and ElementId targets throw rather than being skipped. Callers copying
                // arbitrary names need to filter by storage type first.
                case StorageType.None:
                    throw new NotImplementedException();
                case StorageType.Integer:
                    int vInt = fromParam.AsInteger();
                    // The integer, double and string branches all write through Set, which needs
                    // an open transaction.
                    toParam.Set(vInt);
                    break;
                case StorageType.Double:
                    double vDouble = fromParam.AsDouble();
                    toParam.Set(vDouble);
                    break;
                case StorageType.String:
                    string vString = fromParam.AsString();
                    toParam.Set(vString);
                    toParam.SetValueString(vString);
                    break;
                case StorageType.ElementId:
                    throw new NotImplementedException();
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Sets the value of a specified integer parameter on a Revit element.
        /// </summary>
        /// <remarks>This method only sets the parameter if it exists, is writable, and has an integer
        /// storage type. If any of these conditions are not met, the method has no effect.</remarks>
        /// <param name="el">The Revit element whose parameter will be updated. Must not be null.</param>
        /// <param name="pName">The name of the parameter to set. Cannot be null or empty.</param>
        /// <param name="pValue">The integer value to assign to the parameter. Must be a valid integer.</param>
        public void SetParameterValueAsInt(Element el, string pName, int pValue)
        {
            // The same rules as the string setter apply: there is no error when the parameter is
            // missing, read-only or not integer-typed.
            Parameter param = el.LookupParameter(pName);
            StorageType? paramType = param?.StorageType;
            if (param != null && !param.IsReadOnly && StorageType.Integer == paramType)
            {
                param.Set(pValue);
            }
        }

        /// <summary>
        /// Sets the value of a specified double-type parameter on the given Revit element if the parameter exists, is
        /// writable, and has a double storage type.
        /// </summary>
        /// <remarks>The method does nothing if the parameter does not exist, is read-only, or is not of
        /// double storage type. Callers should ensure that pName represents a valid double parameter on the element to
        /// guarantee the value is updated.</remarks>
        /// <param name="el">The Revit element whose parameter will be updated. Must not be null.</param>
        /// <param name="pName">The name of the parameter to set. Cannot be null or empty.</param>
        /// <param name="pValue">The double value to assign to the parameter.</param>
        public void SetParameterValueAsDouble(Element el, string pName, double pValue)
        {
            // The value is taken in Revit's internal units (feet for lengths), not display units.
            Parameter param = el.LookupParameter(pName);
            StorageType? paramType = param?.StorageType;
            if (param != null && !param.IsReadOnly && StorageType.Double == paramType)
            {
                param.Set(pValue);
            }

        }
    }
}
