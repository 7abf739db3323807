// Stand-in for the Android purchase bridge (Java class com.pm22cans.curiosity.AndroidCubeData): no store here, it
// answers unpaid; only a test's ReportPurchaseForTest makes it hand out a signed receipt.
using System.Collections.Generic;

namespace com.pm22cans.curiosity
{
    public static class AndroidCubeData
    {
        static string s_data, s_signature;

        public static string GetSignedData()
        {
            return s_data;
        }

        public static string GetSignature(string data)
        {
            return data != null && data == s_data ? s_signature : null;
        }

        // The store cannot take payment here: the request fails.
        public static int IAP_Request(string product)
        {
            UIBinding.Show("[store] " + product + ": no store, not purchased");
            return -1;
        }

        public static void ConfirmVerified(string data, bool verified)
        {
            if (data == s_data)
            {
                s_data = null;
                s_signature = null;
            }
        }

        public static void ReportPurchaseForTest(string data, string signature)
        {
            s_data = data;
            s_signature = signature;
        }
    }
}
