namespace Melnorel.RenlaZa.Business.ServicosIpiranga
{
    /// <summary>
    /// Códigos HTTP tratados nas respostas dos serviços Ipiranga (inclui 422, ausente de
    /// System.Net.HttpStatusCode no .NET Framework).
    /// </summary>
    public enum StatusCode
    {
        Ok = 200,
        Accepted = 202,
        BadRequest = 400,
        Unauthorized = 401,
        NotFound = 404,
        UnprocessableEntity = 422,
        InternalServerError = 500
    }
}
