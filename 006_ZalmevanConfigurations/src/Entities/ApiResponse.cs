/*
 * Wraps an API result as a text status, a numeric code, a message and an optional payload, and
 * keeps status and code paired. Each constructor takes one of them, or a bool, and derives the
 * other from the SUCCESS and ERROR pair. The static Success and Error factories all go through the
 * int constructors, with empty text when none is given.
 */
namespace Zalmevan.Configurations.Entities
{
    public class ApiResponse
    {
        public string status { get; set; }
        public int statusCode { get; set; }
        public string text { get; set; }
        public object data { get; set; }

        /// <summary>
        /// Leaves every member at its default, so statusCode is 0, which matches ERROR_CODE, while
        /// status stays null.
        /// </summary>
        public ApiResponse()
        {
        }

        public ApiResponse(string status, string text)
        {
            this.status = status;
            // The comparison is ordinal and case-sensitive: only exactly "Success" yields code 1,
            // while "success" or any other string yields 0.
            this.statusCode = status == SUCCESS ? SUCCESS_CODE : ERROR_CODE;
            this.text = text;
        }

        public ApiResponse(int statusCode, string text)
        {
            this.statusCode = statusCode;
            // Only code 1 reads as success; any other code, such as 404, gives status "Error"
            // while statusCode keeps 404.
            this.status = statusCode == SUCCESS_CODE ? SUCCESS : ERROR;
            this.text = text;
        }

        public ApiResponse(string status, string text, object data)
        {
            this.status = status;
            this.statusCode = status == SUCCESS ? SUCCESS_CODE : ERROR_CODE;
            this.text = text;
            this.data = data;
        }

        public ApiResponse(int statusCode, string text, object data)
        {
            this.statusCode = statusCode;
            this.status = statusCode == SUCCESS_CODE ? SUCCESS : ERROR;
            this.text = text;
            this.data = data;
        }

        public ApiResponse(bool isSuccess, string text, object data = null)
        {
            this.statusCode = isSuccess ? SUCCESS_CODE : ERROR_CODE;
            this.status = isSuccess ? SUCCESS : ERROR;
            this.text = text;
            this.data = data;
        }

        /// <summary>
        /// These are mutable statics, not constants, and every constructor compares against their
        /// current values, so reassigning one changes how later responses are classified.
        /// </summary>
        public static string SUCCESS = "Success";
        public static string ERROR = "Error";
        public static int SUCCESS_CODE = 1;
        public static int ERROR_CODE = 0;

        public static ApiResponse Success()
        {
            return new ApiResponse(ApiResponse.SUCCESS_CODE, "");
        }

        public static ApiResponse Error()
        {
            return new ApiResponse(ApiResponse.ERROR_CODE, "");
        }

        public static ApiResponse Success(string text)
        {
            return new ApiResponse(ApiResponse.SUCCESS_CODE, text);
        }

        public static ApiResponse Success(string text, object data)
        {
            return new ApiResponse(ApiResponse.SUCCESS_CODE, text, data);
        }

        public static ApiResponse Error(string text)
        {
            return new ApiResponse(ApiResponse.ERROR_CODE, text);
        }

        public static ApiResponse Error(string text, object data)
        {
            return new ApiResponse(ApiResponse.ERROR_CODE, text, data);
        }
    }
}
