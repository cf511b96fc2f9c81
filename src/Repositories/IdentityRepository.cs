/*
 * Wraps ASP.NET Core Identity for a JWT-based API. It covers account lookup, registration,
 * password and email changes, email confirmation, password reset, authenticator-app two-factor
 * setup and sign-in. Most methods find the user by email or id through the UserManager, run one
 * Identity operation, and flatten the outcome into a bool or a KeyValuePair whose string carries
 * either an error text or a payload. Every successful sign-in mints a 15-minute access token and a
 * 120-minute refresh token, both HMAC-SHA512 JWTs signed with the Jwt:Key setting, and
 * RefreshTokenLoginAsync later trades a refresh token for a new access token. Token emails go out
 * through Mailhandler, and exceptions are caught and returned as failure values rather than
 * thrown, except in GetUserIdAsync.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using TodoJwt.Domain;
using TodoJwt.Services;

namespace TodoJwt.Repositories
{
    /// <summary>
    /// Keeps no per-request state beyond the injected services, so each call stands alone; in the
    /// returned pairs the bool is the success flag and the string is empty, an error text, a key,
    /// recovery codes or a JSON payload depending on the method.
    /// </summary>
    public class IdentityRepository
    {
        private readonly UserManager<TodoUser> _userManager;
        private readonly SignInManager<TodoUser> _signInManager;
        private readonly IConfiguration _configuration;
        private readonly Mailhandler _mailhandler;
        private readonly CipherService _cipherService;
        private readonly string _tokenProvider;
        public IdentityRepository(UserManager<TodoUser> userManager, SignInManager<TodoUser> signInManager, IConfiguration configuration, Mailhandler mailhandler, CipherService cipherService)
        {
            _userManager = userManager;
            _signInManager = signInManager;
            _configuration = configuration;
            _mailhandler =  mailhandler;
            _cipherService = cipherService;
            _tokenProvider = _userManager.Options.Tokens.AuthenticatorTokenProvider;
        }
        public async Task<bool> EmailExistsAsync(string email)
        {
            try
            {
                // Any exception from the lookup also counts as "no such email", so a store failure
                // reads the same as an unused address.
                if (await _userManager.FindByEmailAsync(email) != null)
                {
                    return true;
                }
                return false;
            }
            catch {  return false; }
        }
        public async Task<string> GetUserIdAsync(string email)
        {
            // No try block here: when no user has this email the lookup gives null and the next
            // line throws to the caller instead of returning a failure value.
            var user = await _userManager.FindByEmailAsync(email);
            return user.Id;
        }
        public async Task<bool> RegisterUserAsync(TodoUser user, string password)
        {
            try
            {
                // Any failure, including a password the configured validators reject, returns
                // false with Identity's error details dropped.
                if(await _userManager.CreateAsync(user, password) == IdentityResult.Success)
                {
                    return true;
                }
                return false;
            }
            catch{
                return false; }
        }

        public async Task<KeyValuePair<bool, string>> ChangePasswordAsync(string userId, string oldPass, string newPass)
        {
            try
            {
                var user = await _userManager.FindByIdAsync(userId);
                IdentityResult result = await _userManager.ChangePasswordAsync(user, oldPass, newPass);
                // On failure only the first error description is returned, which is null if the
                // result lists none; success carries an empty string.
                return result != IdentityResult.Success ? new KeyValuePair<bool, string>(false, result.Errors.FirstOrDefault()?.Description) : new KeyValuePair<bool, string>(true, string.Empty);
            }
            catch(Exception ex)
            {
                return new KeyValuePair<bool, string>(false, ex.Message);
            }
        }
        public async Task<bool> AttemptEmailChangeAsync(string userId, string newEmail)
        {
            try
            {
                var user = await _userManager.FindByIdAsync(userId);
                // The token is bound to both the user and newEmail, so ChangeEmailAsync must later
                // receive the same address; mailing it to the new address means only someone
                // reading that inbox can complete the change.
                var token = await _userManager.GenerateChangeEmailTokenAsync(user,newEmail);
                return await _mailhandler.SendEmailConfirmationAsync(newEmail, token);
            }
            catch(Exception)
            {
                return false;
            }
            
        }
        public async Task<KeyValuePair<bool, string>> ChangeEmailAsync(string userId, string newEmail,string token)
        {
            try
            {
                var user = await _userManager.FindByIdAsync(userId);
                // The token made by AttemptEmailChangeAsync is checked here against this exact
                // address, and a mismatch returns the first Identity error.
                var result = await _userManager.ChangeEmailAsync(user, newEmail, token);
                if(result != IdentityResult.Success)
                {
                    return new KeyValuePair<bool, string>(false, result.Errors.FirstOrDefault()?.Description);
                }
                // Runs only after the email change succeeded, keeping the user name equal to the
                // new email.
                await _userManager.SetUserNameAsync(user, newEmail);
                return new KeyValuePair<bool, string>(true, string.Empty);

            }
            catch (Exception ex)
            {
                return new KeyValuePair<bool, string>(false, ex.Message);
            }
        }
        public async Task<bool> IsTwoFactorEnabled(string email)
        {
            try
            {
                var user = await _userManager.FindByEmailAsync(email);
                // Any exception yields false, so a failed lookup is indistinguishable from
                // two-factor being off.
                return await _userManager.GetTwoFactorEnabledAsync(user);
            }
            catch {
                return false; }
        }
        public async Task<KeyValuePair<bool,string>> LoginWithOnlyPasswordAsync(string email, string password)
        {
            try
            {
                var user = await _userManager.FindByEmailAsync(email);
                // Not persistent, and lockoutOnFailure is true, so each wrong password counts
                // toward lockout. An account with two-factor enabled gets TwoFactorRequired here,
                // which GetSignInError turns into "Two factor code is required", so such users
                // must sign in through LoginWith2FaAsync.
                var result = await  _signInManager.PasswordSignInAsync(user, password, false,true);
                if (result != SignInResult.Success)
                {
                    return new KeyValuePair<bool, string>(false, GetSignInError(result));
                }
                var accessKey = await GenerateAccessTokenAsync(user);
                var refreshKey = await GenerateRefreshTokenAsync(user);
                var data = new
                {
                    accessToken = accessKey,
                    refreshToken = refreshKey
                };
                // The success string is JSON shaped as {"accessToken":"...","refreshToken":"..."};
                // the same shape is produced by LoginWith2FaAsync.
                return new KeyValuePair<bool, string>(true, JsonConvert.SerializeObject(data));
            }
            catch (Exception ex)
            {
                return new KeyValuePair<bool, string>(false, ex.Message);
            }
        }

        public async Task<bool> CheckIfEmailIsConfirmedAsync(string email)
        {
            try
            {
                var user = await _userManager.FindByEmailAsync(email);
                // Same catch-all as the other lookups: an exception reads as "not confirmed".
                return await _userManager.IsEmailConfirmedAsync(user);
                
            }
            catch
            {
                return false;
            }
        }
        public async Task<KeyValuePair<bool, string>> LoginWith2FaAsync(string email, string password, string code, bool isRecovery = false)
        {
            try
            {
                var user = await _userManager.FindByEmailAsync(email);

                // The password is always checked first with the same lockout counting, so a wrong
                // password is rejected before any code is examined.
                var result = await _signInManager.PasswordSignInAsync(user, password, false, true);
                /*if is success then we can just send the access key */
                /*if is failure return error*/
                /*if it requires two factor then we check code that was given. The case where it doesn run is lockout*/
                if (result != SignInResult.Success && result != SignInResult.TwoFactorRequired)
                {
                    return new KeyValuePair<bool, string>(false, GetSignInError(result));
                }
                // The two-factor calls take only the code and not the user, so they depend on the
                // pending sign-in that the password step above began.
                if (result != SignInResult.Success && result == SignInResult.TwoFactorRequired)
                {
                    SignInResult res;
                    // isRecovery chooses between one of the recovery codes issued by
                    // Confirm2FaAuthenticatorAsync, which is redeemed on success so each works
                    // once, and a current authenticator-app code; the two false flags keep the
                    // sign-in non-persistent and do not remember the client.
                    if (isRecovery)
                        res = await _signInManager.TwoFactorRecoveryCodeSignInAsync(code);
                    else
                        res = await _signInManager.TwoFactorAuthenticatorSignInAsync(code, false, false);

                    if (res != SignInResult.Success)
                    {
                        return new KeyValuePair<bool, string>(false, isRecovery ? "Invalid recovery code" : "Invalid 2FA code");
                    }
                }
                // Reached either on plain password success, with two-factor off, or after the code
                // passed.
                var accessKey = await GenerateAccessTokenAsync(user);
                var refreshKey = await GenerateRefreshTokenAsync(user);
                var data = new
                {
                    accessToken = accessKey,
                    refreshToken = refreshKey
                };
                return new KeyValuePair<bool, string>(true, JsonConvert.SerializeObject(data));
            }
            catch (Exception ex)
            {
                return new KeyValuePair<bool, string>(false, ex.Message);
            }
        }
        public async Task<KeyValuePair<bool,string>> Generate2FaKeyAsync(string userId)
        {
            try
            {
                var user = await _userManager.FindByIdAsync(userId);
                // Resetting first replaces any stored key, so an authenticator already paired
                // stops matching. The new key is returned for the client to enrol, and two-factor
                // stays off until Confirm2FaAuthenticatorAsync verifies a code made from it.
                await _userManager.ResetAuthenticatorKeyAsync(user);
                var key = await _userManager.GetAuthenticatorKeyAsync(user);
                return new KeyValuePair<bool, string>(true, key);
            }
            catch(Exception ex)
            {
                return new KeyValuePair<bool, string>(false, ex.Message);
            }
        }
        public async Task<KeyValuePair<bool, string>> Confirm2FaAuthenticatorAsync(string userId, string token)
        {
            try
            {
                var user = await _userManager.FindByIdAsync(userId);
                // Verifies the code against the key set by Generate2FaKeyAsync, using the
                // configured authenticator token provider.
                var validQrToken = await _userManager.VerifyTwoFactorTokenAsync(user, _userManager.Options.Tokens.AuthenticatorTokenProvider, token);
                if (!validQrToken)
                {
                    // An invalid code still returns true, with the text "invalid" in place of
                    // recovery codes, so callers must inspect the string as well as the flag.
                    return new KeyValuePair<bool, string>(true, "invalid");
                }
                await _userManager.SetTwoFactorEnabledAsync(user, true);
                // Six fresh recovery codes replace any earlier set; they are returned once, joined
                // by single spaces.
                var codes = await _userManager.GenerateNewTwoFactorRecoveryCodesAsync(user, 6);

                return new KeyValuePair<bool, string>(true, string.Join(" ", codes));
            }
            catch (Exception ex)
            {
                return new KeyValuePair<bool, string>(false, ex.Message);
            }
        }
        public async Task<KeyValuePair<bool, string>> Disable2FaAsync(string userId)
        {
            try
            {

                var user = await _userManager.FindByIdAsync(userId);
                // Only the enabled flag is cleared; the authenticator key and recovery codes stay
                // stored.
                var result = await _userManager.SetTwoFactorEnabledAsync(user, false);
                return result != IdentityResult.Success ? new KeyValuePair<bool, string>(false, result.Errors.FirstOrDefault()?.Description) : new KeyValuePair<bool, string>(true, string.Empty);
            }
            catch (Exception ex)
            {
                return new KeyValuePair<bool, string>(false, ex.Message);
            }
        }
        public async Task<KeyValuePair<bool,string>> GeneratePasswordResetTokenAsync(string email)
        {
            try
            {
                TodoUser user = await _userManager.FindByEmailAsync(email);
                var token = await _userManager.GeneratePasswordResetTokenAsync(user);
                // The flag reflects only whether the mail was sent; the reset token travels by
                // email and never appears in the return value.
                var success = await _mailhandler.SendPasswordResetTokenAsync(email, token);
                return new KeyValuePair<bool, string>(success, string.Empty);
            }
            catch(Exception ex)
            {
                return new KeyValuePair<bool, string>(false, ex.Message);
            }
        }
        public async Task<KeyValuePair<bool,string>> ResetPasswordAsync(string email, string token, string password)
        {
            try
            {
                var user = await _userManager.FindByEmailAsync(email);
                var result = await _userManager.ResetPasswordAsync(user, token, password);
                // On success Errors is empty, so the string is null rather than the empty string
                // the other pair-returning methods use.
                return new KeyValuePair<bool, string>(result.Succeeded, result.Errors.FirstOrDefault()?.Description); 
            }
            catch(Exception ex)
            {
                return new KeyValuePair<bool, string>(false, ex.Message);
            }
        }
        public async Task<bool> GenerateEmailConfirmationTokenAsync(string email)
        {
            try
            {
                var user = await _userManager.FindByEmailAsync(email);
                // Email-confirmation and email-change tokens are made for different purposes, so
                // each is accepted only by its own method, ConfirmEmailAsync or ChangeEmailAsync,
                // even though both go through SendEmailConfirmationAsync.
                var token = await _userManager.GenerateEmailConfirmationTokenAsync(user);
                return await _mailhandler.SendEmailConfirmationAsync(email, token);
            }
            catch { return false; }
        }
        public async Task<bool> ConfirmEmailAsync(string email, string token)
        {
            try
            {
                var user = await _userManager.FindByEmailAsync(email);
                var result = await _userManager.ConfirmEmailAsync(user, token);
                return result.Succeeded;
            }
            catch { return false; }
        }
        public async Task<string> RefreshTokenLoginAsync(string email, string refreshToken)
        {
            try
            {
                var tokenHandler = new JwtSecurityTokenHandler();
                // Signature, issuer and audience are checked here; expiry below, so that it answers "expired".
                tokenHandler.ValidateToken(refreshToken, new TokenValidationParameters
                {
                    ValidateLifetime = false,
                    ValidIssuer = _configuration["Jwt:Issuer"],
                    ValidAudience = _configuration["Jwt:Audience"],
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_configuration["Jwt:Key"]))
                }, out _);
                // A bad signature, issuer or audience makes ValidateToken throw, and the catch
                // returns an empty string before this line is reached.
                var token = tokenHandler.ReadJwtToken(refreshToken);
                // Relies on claim order: index 2 must be the role claim and the first claim the
                // sub, matching the order sub, jti, role written by GenerateRefreshTokenAsync. A
                // token with fewer than three claims throws here and ends in the catch, returning
                // an empty string.
                bool isRefresh = token.Claims.ToList()[2].Value == "refresh";
                // An access token fails this check because its sub is the encrypted user id rather
                // than the email, and its role is "access", not "refresh".
                if(token.Claims.FirstOrDefault()?.Value != email || !isRefresh)
                {
                    return string.Empty;
                }
                // For example, a refresh token issued 121 minutes ago is past its 120-minute
                // ValidTo and gets "expired" even though its signature is valid.
                if(token.ValidTo < DateTime.UtcNow)
                {
                    return "expired";
                }
                var user = await _userManager.FindByEmailAsync(email);
                // Only a new access token is issued and the refresh token is not renewed, so
                // refreshing stops working 120 minutes after login.
                return await GenerateAccessTokenAsync(user);
                
            }
            catch { return string.Empty; }
        }
        /// <summary>
        /// Callers here never pass is2FaEnabled, so RequiresTwoFactor always maps to "Two factor
        /// code is required". The checks run in the order lockout, not-allowed, two-factor, and a
        /// plain wrong password sets none of these flags and yields "Unknown error".
        /// </summary>
        private string GetSignInError(SignInResult signInResult, bool is2FaEnabled = false)
        {
            string error = "Unknown error";
            if (signInResult.IsLockedOut)
            {
                error = "Too many login attempts";
            }
            else if (signInResult.IsNotAllowed)
            {
                error = "Invalid credential";
            }
            else if (signInResult.RequiresTwoFactor && !is2FaEnabled)
            {
                error = "Two factor code is required";
            }
            return error;
        }
        /*metodo para generar el access key que va a ser usdo para llamar apis cuyo filto no esta dado por [allowanonimous]*/
        private async Task<string> GenerateAccessTokenAsync(TodoUser user)
        {
            string tokenString = string.Empty;
            // Task.Run moves the synchronous token building onto the thread pool; tokenString is
            // assigned inside the lambda and read only after the await, so it is set by the time
            // it is returned.
            await Task.Run(() =>
            {
                // Sub holds the user id passed through CipherService.Encrypt, not the plain id.
                // Jti is a fresh GUID, so two tokens issued in the same instant still differ, and
                // role "access" tells it apart from refresh tokens.
                var claims = new[] {
                new Claim(JwtRegisteredClaimNames.Sub, _cipherService.Encrypt(user.Id)),
                new Claim(JwtRegisteredClaimNames.Jti,Guid.NewGuid().ToString()),
                new Claim(ClaimTypes.Role,"access")
                
            };

                var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_configuration["Jwt:Key"]));
                var creds = new SigningCredentials(key, SecurityAlgorithms.HmacSha512);

                // Has no not-before time and expires 15 minutes from now in UTC; issuer, audience
                // and key come from the Jwt:Issuer, Jwt:Audience and Jwt:Key settings that
                // RefreshTokenLoginAsync validates against.
                var token = new JwtSecurityToken(_configuration["Jwt:Issuer"],
                    _configuration["Jwt:Audience"],
                    claims,
                    null,
                    DateTime.UtcNow.AddMinutes(15),
                    creds);
                tokenString = new JwtSecurityTokenHandler().WriteToken(token);
                
            });
            return tokenString;
            
        }
        /*metodo para generar el key que se usa para obtener un nuevo access key mediante el llamado al endpoint refreshtoken*/
        private async Task<string> GenerateRefreshTokenAsync(TodoUser user)
        {
            string tokenString = string.Empty; 
            await Task.Run(() =>
            {
                // RefreshTokenLoginAsync reads these claims by position, so reordering them breaks
                // refresh. The sub here is the plain email, which is compared there with the email
                // the caller supplies.
                var claims = new[] {
                new Claim(JwtRegisteredClaimNames.Sub, user.Email),
                new Claim(JwtRegisteredClaimNames.Jti,Guid.NewGuid().ToString()),
                new Claim(ClaimTypes.Role,"refresh")

            };
                var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_configuration["Jwt:Key"]));
                var creds = new SigningCredentials(key, SecurityAlgorithms.HmacSha512);

                // Lives 120 minutes, eight times the access token's 15, so one login can yield
                // several access tokens before it runs out.
                var token = new JwtSecurityToken(_configuration["Jwt:Issuer"],
                    _configuration["Jwt:Audience"],
                    claims,
                    null,
                    DateTime.UtcNow.AddMinutes(120),
                    creds);

                tokenString = new JwtSecurityTokenHandler().WriteToken(token);
            });
            return tokenString;
                
        }
    }
}
