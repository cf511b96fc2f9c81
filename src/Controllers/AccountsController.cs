/*
 * Serves anonymous account endpoints under "accounts": registration, email availability, email
 * confirmation, the two-factor status check and password reset. Each action validates its bound
 * model, hands the work to the identity repository reached through the unit of work, and turns the
 * result into a status code. Registration issues a confirmation token. POST "email" then confirms
 * it, and PUT "email" issues a new token while the address is still unconfirmed. Password reset
 * works the same way: PUT "password" issues a token and POST "password" applies it.
 */
using System;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TodoJwt.Domain;
using TodoJwt.Dto.Input;
using TodoJwt.Repositories;
using TodoJwt.Services;

namespace TodoJwt.Controllers
{
    /// <summary>
    /// AllowAnonymous lets every action here run without an authenticated caller.
    /// </summary>
    [AllowAnonymous]
    [Route("accounts")]
    public class AccountsController : Controller
    {
        private readonly UnitOfWork _unitOfWork;
        private readonly IMapper _mapper;
        private readonly Mailhandler _mailhandler;

        public AccountsController(UnitOfWork unitOfWork, IMapper mapper)
        {
            _unitOfWork = unitOfWork;
            _mapper = mapper;
        }

        [HttpPost]
        public async Task<IActionResult> RegisterUser([FromBody] UserRegistrationModel userModel)
        {
            if (!ModelState.IsValid)
               return BadRequest(ModelState);
            
            // The duplicate check runs before mapping, so a taken email gets a 409 with a message
            // instead of the bare 409 from a failed registration.
            if (await _unitOfWork.IdentityRepository.EmailExistsAsync(userModel.Email))
                return StatusCode(409, "email exists");
            
            var user = _mapper.Map<TodoUser>(userModel);
            var registered = await _unitOfWork.IdentityRepository.RegisterUserAsync(user, userModel.Password);
            
            // A confirmation token is generated only after registration succeeds.
            if (registered)
                await _unitOfWork.IdentityRepository.GenerateEmailConfirmationTokenAsync(userModel.Email);

            return registered ? Ok() : StatusCode(409);
        }

        /// <summary>
        /// HEAD responses carry no body, so the status code is the answer: 200 if the email is
        /// free, 409 if it is taken.
        /// </summary>
        [HttpHead("email")]
        public async Task<IActionResult> IsEmailAvailable([FromQuery] EmailInputDto dto)
        {
            if (!ModelState.IsValid)
                return BadRequest();

            var exists = await _unitOfWork.IdentityRepository.EmailExistsAsync(dto.Email);
            
            return exists ? StatusCode(409) : Ok();
        }
        
        /// <summary>
        /// The status code reports the result: 200 when two-factor is enabled, 404 whenever the
        /// repository returns false.
        /// </summary>
        [HttpHead("2fa")]
        public async Task<IActionResult> Is2FaEnabled([FromQuery] EmailInputDto dto)
        {
            if (!ModelState.IsValid)
                return BadRequest();

            var enabled = await _unitOfWork.IdentityRepository.IsTwoFactorEnabled(dto.Email);

            return enabled ? Ok() : StatusCode(404);
        }

        [HttpPost("email")]
        public async Task<IActionResult> ConfirmEmail([FromBody] EmailVerificationInputDto emailVerificationInputDto)
        {
            if (!ModelState.IsValid)
                return BadRequest();

            var checkConfirmation = await _unitOfWork.IdentityRepository
                .CheckIfEmailIsConfirmedAsync(emailVerificationInputDto.Email);

            // An address that is already confirmed gets 208 and never reaches ConfirmEmailAsync.
            if (checkConfirmation)
                return StatusCode(208);

            var emailIsConfirmed = await _unitOfWork.IdentityRepository
                .ConfirmEmailAsync(emailVerificationInputDto.Email, emailVerificationInputDto.Token);

            // A token the repository rejects gives 401.
            return emailIsConfirmed ? Ok() : StatusCode(401);
        }
        
        [HttpPut("email")]
        public async Task<IActionResult> ResendEmailConfirmation([FromBody] EmailInputDto dto)
        {
            if (!ModelState.IsValid)
                return BadRequest();

            var checkConfirmation = await _unitOfWork.IdentityRepository
                .CheckIfEmailIsConfirmedAsync(dto.Email);
            
            // The same 208 check stops a new token from being issued for a confirmed address.
            if (checkConfirmation)
                return StatusCode(208);

            await _unitOfWork.IdentityRepository.GenerateEmailConfirmationTokenAsync(dto.Email);

            return Ok();
        }
        
        [HttpPut("password")]
        public async Task<IActionResult> AttemptResetPassword([FromBody] EmailInputDto emailInputDto)
        {
            if (!ModelState.IsValid)
                return BadRequest();

            // On failure the repository's reason string becomes the 401 response body.
            var (sent, reason) = await _unitOfWork.IdentityRepository
                .GeneratePasswordResetTokenAsync(emailInputDto.Email);

            if (!sent)
                return StatusCode(401, reason);

            return Ok();
        }

        [HttpPost("password")]
        public async Task<IActionResult> ResetPassword([FromBody] PasswordResetInputDto dto)
        {
            if (!ModelState.IsValid)
                return BadRequest();

            // Same pattern as the token request: a failed reset returns 401 with the repository's
            // reason.
            var (reset, reason) = await _unitOfWork.IdentityRepository
                .ResetPasswordAsync(dto.Email, dto.Token, dto.Password);

            if (!reset)
                return StatusCode(401, reason);

            return Ok();
        }
        
    }
}
