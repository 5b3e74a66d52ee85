/*
 * Names the four directions a swipe can take.
 */
using Microsoft.AspNetCore.Components.Web;
using System.Reflection.Metadata;

namespace PririDex.SharedComponents.Controls
{
	public enum SwipeDirection { Left, Right, Up, Down }
}
