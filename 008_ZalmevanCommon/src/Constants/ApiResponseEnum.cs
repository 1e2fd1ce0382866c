namespace Zalmevan.Common.Constants
{
	/// <summary>
	/// Values equal the HTTP status codes, so they can be cast to an int status.
	/// </summary>
	[System.Flags]
	public enum  ApiResponseEnum
	{
		//Client error responses indicates when the error seems to have been caused by the client
		Success = 200,
		ParamsMissingOrBadRequest = 400,
		/// <summary>
		/// 403 is used here for unauthorized, not 401.
		/// </summary>
		UnAuthorized = 403,
		//Server error responses indicates when Something gone wrong on the server side
		InternalServerError = 500,

	}
}
