/*
 * Run performs no work and always returns false; the constructor sets no state.
 */
using MegaKit;

namespace MegaServ
{
    public class IriSupport
    {

        /// <summary>
        /// Конструктор
        /// </summary>
        public IriSupport()
        {

        }

        public bool Run()
        {


            return false;
        }

    }
}
