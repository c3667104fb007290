using Newtonsoft.Json;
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
            NullValueHandling = NullValueHandling.Ignore
        };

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
