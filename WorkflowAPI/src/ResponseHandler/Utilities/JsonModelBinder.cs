using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.ModelBinding;

namespace WorkflowAPI.ResponseHandler.Utilities
{
    public class JsonModelBinder : IModelBinder
    {
        private readonly JsonSerializerSettings _settings = new JsonSerializerSettings()
        {
            // This allows the serializer to pull and set values for inherited classes
            TypeNameHandling = TypeNameHandling.All,
            NullValueHandling = NullValueHandling.Ignore,
            // A type name in the body may only name a model type, so no other type is created
            SerializationBinder = new ModelTypesBinder()
        };

        // Resolves the types of this API's models, object, the primitives and string, and the
        // arrays and System.Collections.Generic collections of these; any other type name fails
        // the binding.
        private sealed class ModelTypesBinder : DefaultSerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = base.BindToType(assemblyName, typeName);
                if (!IsModelType(type))
                {
                    throw new JsonSerializationException("Type " + typeName + " is not a model type.");
                }
                return type;
            }

            private static bool IsModelType(Type type)
            {
                if (type.IsArray)
                {
                    return IsModelType(type.GetElementType());
                }
                if (type.IsGenericType && type.Namespace == "System.Collections.Generic")
                {
                    return type.GetGenericArguments().All(IsModelType);
                }
                return type.Assembly == typeof(JsonModelBinder).Assembly || type == typeof(object) || type == typeof(string) || type.IsPrimitive;
            }
        }

        // This sets up the model being passed as a variable
        // This method is called instead of the default model mapper
        // to help process arguments sent as a part of the HTTP request.
        // This method returns bool values and changes the actual parameters
        // by reference (model)
        public bool BindModel(HttpActionContext actionContext, ModelBindingContext bindingContext)
        {
            try
            {
                // This takes the HTTP request and reads the data into
                // a string.
                HttpContent contentStream = actionContext.Request.Content;
                string postedData = contentStream.ReadAsStringAsync().Result;
                
                // DeserializeObject checks the string (postedData)
                // against the _settings JsonSerializerSettings
                // to decide what class to map the parameter to
                object model = JsonConvert.DeserializeObject(postedData, bindingContext.ModelType, this._settings);

                // The model is the actual value of the parameters
                // This sets model to the new object
                bindingContext.Model = model;

                // If set to true, means that it used the custom method
                // and everything worked
                return true;
            }
            catch
            {
                // If set to false, means that it failed at some part
                // and will mean it will use the default mapper to map
                // the arguments to the parameters in the action method
                return false;
            }
        }
    }
}
