using PririDex.Common.Models.Identity;

namespace PririDex.ClientApp.Pages;
