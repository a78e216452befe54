/*
 * An internal type with a parameterless constructor and a send method taking a URL string.
 */
using System;


namespace AllaRen
{
    class Http
    {
        public Http()
        { }

        public void send(String url) 
        {
            

        }
 
        
    }
}
