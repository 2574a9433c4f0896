/*
 * Maps GET pairing, binding query parameter t to an unsigned token that is handed to the
 * controller's pairing confirmation.
 */
namespace AlleRen.Endpoints
{
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Routing;
    using AlleRen.Controller;

    public static class PairingEndpoint
    {
        public static void MapPairingEndpoints(this IEndpointRouteBuilder app)
        {
            app.MapGet("pairing", (
                [FromServices] MainController main,
                [FromQuery(Name = "t")] uint token) =>
            {
                // A missing or non-numeric t fails binding with a 400 response before this handler
                // runs.
                main.ConfirmPairingCommand(token);
                return Results.Ok("Ok");
            });
        }
    }
}
