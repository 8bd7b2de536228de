/*
 * Holds a resource string and a findings flag, both set once by the constructor.
 */
namespace ReputationProvider.TC
{
       public class BaseRequest
        {
            public string resource;
            public bool findings;
            public BaseRequest(string res, bool find)
            {
                resource = res; findings = find;
            }
        }
}
