/*
 * Reflection helpers for driver configuration: GetConfigurationAccess returns the access flags of
 * the Configurable attribute on a named property, and GetVariableName supplies that name from a
 * lambda, e.g. GetConfigurationAccess(GetVariableName(() => Enabled), this).
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace eMMC
{
    public class  ConfAccess
    {
        public static DataIO.Viper.DriverInterface.Driver.ConfigurationAccess GetConfigurationAccess(string name, object callingClass)
        {
            var property = callingClass.GetType().GetProperties().FirstOrDefault(x => x.Name == name);
            var customAttribs = property.GetCustomAttributes(true);
            // Compares the exact runtime type, so an attribute class derived from
            // ConfigurableAttribute does not match and the sentinel value below is returned.
            var configurableAttrib = customAttribs.FirstOrDefault(x => x.GetType() == typeof(DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute));
            DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute configurable = configurableAttrib as DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute;

            if (configurable != null) return configurable.Access;

            // return a value indicating we couldn't get the property
            return (DataIO.Viper.DriverInterface.Driver.ConfigurationAccess)1000000;
        }

        public static string GetVariableName<T>(Expression<Func<T>> expr)
        {
            // The lambda body must be a member access; () => Enabled yields "Enabled", while any
            // other body shape makes this cast throw InvalidCastException.
            return ((MemberExpression)expr.Body).Member.Name;
        }
    }
}
