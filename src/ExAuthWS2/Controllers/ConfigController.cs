/*
 * Serves the pages that show and change the service settings, either through a field-by-field form
 * or by pasting a settings token. Reads go through ConfigurationModel.FromSettings. Form saves
 * convert the posted model to ExtAuthSettings and write Web.config, while token saves use
 * ExtAuthSettings.TryParse and then Save. Successful saves redirect to Index and pass a message
 * through TempData, which survives that one redirect.
 */
using MIBELOR.OTX.ExAuthWS2.Config;
using MIBELOR.OTX.ExAuthWS2.Models;
using Serilog;
using System;
using System.Web.Mvc;

namespace MIBELOR.OTX.ExAuthWS2.Controllers
{
    /// <summary>
    /// Access is governed by AuthAttribute with PermitLocalhost and PermitLocalAdmin enabled, not
    /// by the standard Authorize filter.
    /// </summary>
    [AuthAttribute(PermitLocalhost = true, PermitLocalAdmin = true)]
    public class ConfigController : Controller
    {
        // GET: Config
        public ActionResult Index()
        {
            using (Log.Logger.TraceMethodCall())
            {
                // Picks up the message left by Save or SaveToken before their redirect.
                ViewBag.Info = TempData["info"];

                Log.Debug("Configuration viewed by: {UserName}", User.Identity.Name);
                return View(ConfigurationModel.FromSettings());
            }
        }

        [HttpGet]
        public ActionResult Edit()
        {
            using (Log.Logger.TraceMethodCall())
            {
                ViewBag.Info = TempData["info"];

                Log.Debug("Configuration editor opened by: {UserName}", User.Identity.Name);
                return View(ConfigurationModel.FromSettings());
            }
        }

        [HttpPost]
        public ActionResult Save(ConfigurationModel model)
        {
            using (Log.Logger.TraceMethodCall())
            {
                // Checks the DataAnnotations on ConfigurationModel. For example, a key shorter
                // than 256 characters fails here, and the Edit view is shown again with the posted
                // values.
                if (ModelState.IsValid)
                {
                    Log.Debug("Configuration is about to change. (by '{UserName}')", User.Identity.Name);
                    try
                    {
                        model.ToSettings().Save();
                        // Runs only after the file write succeeds, so the running logger adopts
                        // the new level at once. If Save throws, the level stays unchanged and the
                        // exception is rethrown after logging.
                        LoggerConfig.LoggingLevelSwitch.MinimumLevel = model.LogLevel;

                        TempData["info"] = "Settings Saved!";
                        Log.Information("Configuration was changed by: {UserName}", User.Identity.Name);

                        return RedirectToAction("Index");
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Failed to update configuration. (by '{UserName}')", User.Identity.Name);
                        throw;
                    }
                }
                else
                {
                    Log.Debug("Unable to update configuration. Model is not valid!");
                }

                return View("Edit", model);
            }
        }



        public ActionResult EditToken()
        {
            using (Log.Logger.TraceMethodCall())
            {
                ViewBag.Error = TempData["error"];

                Log.Debug("Configuration token was displayed to: {UserName}", User.Identity.Name);
                return View();
            }
        }

        [HttpPost]
        public ActionResult SaveToken(SettingsTokenModel model)
        {
            using (Log.Logger.TraceMethodCall())
            {
                if (ModelState.IsValid)
                {
                    ExtAuthSettings settings = null;
                    // Accepts JSON or Base64-encoded UTF-16 JSON; on false, settings stays null
                    // and nothing is written.
                    if (ExtAuthSettings.TryParse(model.Token, out settings))
                    {
                        settings.Save();
                        TempData["info"] = "Settings Saved!";
                        Log.Information("Configuration was changed with token by: {UserName}", User.Identity.Name);

                        return RedirectToAction("Index", "Config");
                    }
                    else
                    {
                        TempData["error"] = "Failed to read settings token!";
                        Log.Warning("Failed to read settings token!");
                    }
                }

                return View("EditToken", model);
            }
        }
    }
}
