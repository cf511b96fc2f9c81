/*
 * Lets a signed-in user in the "access" role change their password and email and manage
 * authenticator two-factor sign-in. Every action first decrypts the user id from the
 * NameIdentifier claim into a field, then passes it with the request data to the identity
 * repository behind the unit of work. Repository failures become 403 responses, and success
 * becomes 200. Changing email takes two calls: PUT with the new address, then POST with the
 * address and a token. Two-factor setup likewise pairs PUT, which returns a key, with POST, which
 * confirms a token.
 */
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TodoJwt.Dto.Input;
using TodoJwt.Repositories;
using TodoJwt.Services;

namespace TodoJwt.Controllers
{
    [Authorize(Roles = "access")]
    [Route("users")]
    public class UsersController : Controller
    {
        private readonly UnitOfWork _unitOfWork;
        private readonly CipherService _cipherService;
        /// <summary>
        /// Holds the decrypted id for the current request. It stays empty until GetCurrentUser
        /// runs, so each action calls that before using the repository.
        /// </summary>
        private string _userId = string.Empty;

        public UsersController(UnitOfWork unitOfWork, CipherService cipherService)
        {
            _unitOfWork = unitOfWork;
            _cipherService = cipherService;
        }

        [HttpPost("password")]
        public async Task<IActionResult> ChangePassword([FromBody]PasswordChangeInputDto dto)
        {
            GetCurrentUser();

            if (!ModelState.IsValid)
            {
                return BadRequest();
            }

            // The result pairs a success flag (Key) with a message (Value), and the message is
            // sent as the 403 body on failure.
            var result = await _unitOfWork.IdentityRepository.ChangePasswordAsync(_userId, dto.OldPassword, dto.NewPassword);

            if (!result.Key)
            {
                return StatusCode(403, result.Value);
            }

            return Ok();
        }

        [HttpPut("email")]
        public async Task<IActionResult> AttemptEmailChange([FromBody]EmailInputDto dto)
        {
            GetCurrentUser();

            if (!ModelState.IsValid)
            {
                return BadRequest();
            }

            var result = await _unitOfWork.IdentityRepository.AttemptEmailChangeAsync(_userId, dto.Email);
            // This call reports only success or failure, so a failed attempt returns 403 with no
            // body.
            return result ? Ok() : StatusCode(403);
        }

        [HttpPost("email")]
        public async Task<IActionResult> ChangeEmail([FromBody]EmailChangeInputDto dto)
        {
            GetCurrentUser();

            if (!ModelState.IsValid)
            {
                return BadRequest();
            }

            var result = await _unitOfWork.IdentityRepository.ChangeEmailAsync(_userId, dto.Email, dto.Token);

            if (!result.Key)
            {
                return StatusCode(403, result.Value);
            }

            return Ok();
        }

        [HttpPut("2fa")]
        public async Task<IActionResult> Get2FaToken()
        {
            GetCurrentUser();
            // Neither this nor the other two-factor actions checks ModelState. On success the
            // repository's Value goes back in the 200 body.
            var result = await _unitOfWork.IdentityRepository.Generate2FaKeyAsync(_userId);
            if (!result.Key)
            {
                return StatusCode(403, result.Value);
            }

            return Ok(result.Value);
        }

        [HttpPost("2fa")]
        public async Task<IActionResult> Enable2Fa([FromBody]TotpRegisterInputDto dto)
        {
            GetCurrentUser();
            var result = await _unitOfWork.IdentityRepository.Confirm2FaAuthenticatorAsync(_userId, dto.Token);
            if (!result.Key)
            {
                return StatusCode(403, result.Value);
            }

            return Ok(result.Value);
        }

        [HttpDelete("2fa")]
        public async Task<IActionResult> Disable2Fa()
        {
            GetCurrentUser();
            var result = await _unitOfWork.IdentityRepository.Disable2FaAsync(_userId);
            if (!result.Key)
            {
                return StatusCode(403, result.Value);
            }

            return Ok(result.Value);
        }

        private void GetCurrentUser()
        {
            // The NameIdentifier claim value is passed through CipherService.Decrypt, and the
            // result is the id handed to every repository call.
            _userId = _cipherService.Decrypt(this.User.FindFirstValue(ClaimTypes.NameIdentifier));
        }
    }
}
