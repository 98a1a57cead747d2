using System;
using System.Reflection;
using ValvaVio.Instrumentation;

namespace ValvaVio.Agent
{
    public class ReflectionHelper
    {
        private static TracingScope Scope = new TracingScope("ValvaVio.Agent.ReflectionHelper", TracingScope.EVENT_ID_TYPE_REFLECTION_INSTRUMENTER);

        // Returns the value of a property for a given 
        public static object GetReflectedProperty(object obj, string propertyName)
        {
            // NOTE: Setting BindingFlags.Public|BindingFlags.Instance here is not extensively tested.
            PropertyInfo propInfo = obj.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);

            if (propInfo == null)
                return null;
            else
                return propInfo.GetValue(obj, null);
        }

        // Returns the value of a property and sets out parameter to value of requested property on a class.
        public static bool TryGetReflectedProperty(object obj, string propertyName, out object propertyValue)
        {
            propertyValue = null;

            // NOTE: Setting BindingFlags.Public|BindingFlags.Instance here is not extensively tested.
            PropertyInfo propInfo = obj.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);

            if (propInfo == null)
            {
                return false;
            }

            propertyValue = propInfo.GetValue(obj, null);
            return true;
        }

        // Gets the value of a private or protected field for a given object.
        public static object GetReflectedField(object obj, string fieldName, int baseClassLevel = 0)
        {            
            //In some cases we may run into Private instances of objects with a base class that is public.
            Type objType = obj.GetType();
            // Private fields of a base class are not returned by GetField on a derived type, so
            // the lookup walks up baseClassLevel base types first. Walking past object leaves a
            // null type and throws.
            if (baseClassLevel > 0)
            {
                for (int i=1; i<=baseClassLevel; i++)
                {
                    objType = objType.BaseType;
                }
            }

            FieldInfo fieldInfo = objType.GetField(fieldName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);

            if (fieldInfo == null)
                return null;

            return fieldInfo.GetValue(obj);
            
        }

        // Returns an array of types to be used in reflection calls for a given array of parameters.
        public static Type[] GetParameterTypes(object[] parameters)
        {
            if (parameters == null)
                return new Type[0];

            Type[] parameterTypes = null;

            if (parameters.Length > 0)
            {
                parameterTypes = new Type[parameters.Length];
                for (int index = 0; index < parameters.Length; ++index)
                {
                    // A null argument has no type of its own; it is looked up as object.
                    parameterTypes[index] = parameters[index] == null ? typeof(object) : parameters[index].GetType();
                }
            }
            else
            {
                parameterTypes = new Type[0];
            }

            return parameterTypes;
        }

        // Used for static method calls on any class. Call InvokeStaticMethod(typeof(MyClass).
        public static object InvokeStaticMethod(Type type, string methodName, object[] parameters)
        {
            if (String.IsNullOrEmpty(methodName))
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_INVOKE_ERROR, "ReflectionHelper.InvokeStaticMethod(): methodName is empty.");
                return null;
            }

            // NOTE: BindingFlags here is a guess as to what we need. Currently this has just been tested on the static Instance property for the Manage class.
            MethodInfo method = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static, null, GetParameterTypes(parameters), null);

            if (method == null)
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_INVOKE_ERROR, String.Format("ReflectionHelper.InvokeStaticMethod(): unable to get method info for {0}.", methodName));
                return null;
            }

            // Only public static methods are found. An exception from the invoked method arrives
            // wrapped in TargetInvocationException.
            return method.Invoke(null, parameters);
        }

        // Used for instance methods on a class. Expects an object representing the object of which we want to invoke its own method.
        public static object InvokeMethod(object obj, string methodName, object[] parameters)
        {
            if (String.IsNullOrEmpty(methodName))
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_INVOKE_ERROR, "ReflectionHelper.InvokeMethod(): methodName is empty.");
                return null;
            }

            if (obj == null)
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_INVOKE_ERROR, "ReflectionHelper.InvokeMethod(): obj is null.");
                return null;
            }

            // NOTE: BindingFlags here is a guess as to what we need. Currently this has not extensively been tested for all cases.
            MethodInfo method = obj.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic, null, GetParameterTypes(parameters), null);

            if (method == null)
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_INVOKE_ERROR, String.Format("ReflectionHelper.InvokeMethod(): unable to get method info for {0}.", methodName));
                return null;
            }

            return method.Invoke(obj, parameters);
        }

        // Get the value of a static field in a class using reflection.
        public static object GetFieldValue(Type type, string fieldName)
        {
            if (type == null)
            {
                Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_INVOKE_ERROR, "ReflectionHelper.GetFieldValue(): type is null.");
                return null;
            }

            // GetField without flags finds only public members, and GetValue(null) needs the field
            // to be static.
            FieldInfo field = type.GetField(fieldName);

            if (field == null)
            {
                Scope.TraceFormat(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_INVOKE_ERROR, "ReflectionHelper.GetFieldValue(): field is null. Field name:{0}", fieldName);
                return null;
            }

            return field.GetValue(null);
        }
    }
}
