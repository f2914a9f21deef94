/*
 * Defines an event-handler delegate that returns a Task, so callers can await each handler.
 */
using System;
using System.Threading.Tasks;

namespace Torbeno.Mobile
{
    public delegate Task AsyncEventHandler(object sender, EventArgs e);
}
