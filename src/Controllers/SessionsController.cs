/*
 * Turns sign-in requests into HTTP responses: posting credentials picks one of three
 * IdentityRepository sign-in paths, and posting an email with a refresh value asks that repository
 * for a new result. Both actions leave all checking to the repository reached through the injected
 * unit of work and only map its answers to status codes.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using TodoJwt.Dto.Input;
using TodoJwt.Repositories;

namespace TodoJwt.Controllers
{
	[Route("sessions")]
	public class SessionsController : Controller
	{
		private readonly UnitOfWork _unitOfWork;
		public SessionsController(UnitOfWork unitOfWork)
		{
			_unitOfWork = unitOfWork;
		}

		[HttpPost]
		public async Task<IActionResult> Login([FromBody] PasswordLoginInputDto dto)
		{
			if (!ModelState.IsValid)
			{
				return BadRequest();
			}

			KeyValuePair<bool, string> returnObject;

			// Totp wins over Recovery when both are filled; the password-only path runs only when
			// both are blank.
			if (!string.IsNullOrWhiteSpace(dto.Totp))
			{
				// Proceed with 2fa login
				returnObject = await _unitOfWork.IdentityRepository.LoginWith2FaAsync(dto.Email, dto.Password, dto.Totp, false);
			}
			else if (!string.IsNullOrWhiteSpace(dto.Recovery))
			{
				// Proceed with recovery 2fa login
				returnObject = await _unitOfWork.IdentityRepository.LoginWith2FaAsync(dto.Email, dto.Password, dto.Recovery, true);
			}
			else
			{
				// Proceed with login without 2fa
				returnObject = await _unitOfWork.IdentityRepository.LoginWithOnlyPasswordAsync(dto.Email, dto.Password);
			}

			// Key signals success, and Value is sent as the body in both cases, so a failure
			// message reaches the client along with the 401.
			return returnObject.Key ? Ok(returnObject.Value) : StatusCode(StatusCodes.Status401Unauthorized, returnObject.Value);
		}

		[HttpPost("refresh")]
		public async Task<IActionResult> RefreshTokenLogin([FromBody] RefreshTokenInputDto refreshTokenInputDto)
		{
			if (!ModelState.IsValid)
			{
				return BadRequest();
			}

			var returnObject = await _unitOfWork.IdentityRepository.RefreshTokenLoginAsync(refreshTokenInputDto.Email, refreshTokenInputDto.RefreshToken);

			if (string.IsNullOrWhiteSpace(returnObject))
			{
				return Unauthorized();
			}
			// The literal "expired" is a distinct repository answer mapped to 408; any other
			// non-blank string is returned unchanged with 200.
			if (returnObject == "expired")
			{
				return new StatusCodeResult(StatusCodes.Status408RequestTimeout);
			}

			return Ok(returnObject);
		}
	}
}
