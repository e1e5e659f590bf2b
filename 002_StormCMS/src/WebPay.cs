/*
 * Pays an order through a card gateway that uses RSA-SHA1 signed messages. PayOrder resolves the
 * client certificate, gives the order a new PayNumber and saves it. It then calls CreateOrder,
 * which builds a signed query-string URL through CreateOrderExt and Sign and redirects the browser
 * there. When the gateway sends the customer back, CheckResponse resolves the gateway's public
 * certificate. ReceiveReply reads the reply parameters, and ReceiveReplyExt and Verify check its
 * digest. A verified reply with PRCODE "0" sets the order's PayState to 1, and every failure is
 * logged and reported as false.
 */
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Security.Cryptography;
using System.IO;
using GlobalLib;
using EvnoTia;
using DynamicObjects;

namespace StormCMS
{
    public class WebPay
    {
        public enum MuzoOrderState
        {
            ERROR = -1,
            REQUESTED = 1,
            PENDING = 2,
            CREATED = 3,
            APPROVED = 4,
            APPROVE_REVERSED = 5,
            UNAPPROVED = 6,
            DEPOSITED_BATCH_OPENED = 7,
            DEPOSITED_BATCH_CLOSED = 8,
            ORDER_CLOSED = 9,
            DELETED = 10,
            CREDITED_BATCH_OPENED = 11,
            CREDITED_BATCH_CLOSED = 12,
            DECLINED = 13
        }

        public static void PayOrder(System.Web.UI.Page page, DynamicObjects.DObject order)
        {
            string keyFile = StormCMSSystem.Settings[CMSSettings.SettingsType.MUZOClientCert];
            // The setting is tried first as a file path (a relative one resolves against the
            // process working directory), then mapped as a path relative to the page; the
            // exception quotes the unmapped value.
            if (!File.Exists(keyFile))
            {
                if (!File.Exists(page.MapPath(keyFile)))
                    throw new Exception("Nenalezen soubor certifikátu: " + keyFile);
                else
                    keyFile = page.MapPath(keyFile);
            }

            // PayNumber is saved before the redirect, so any later call for the same order throws,
            // including after an abandoned or failed payment, until the field is cleared.
            if (!order["PayNumber"].IsNullOrDBNull) throw new Exception("Tato objednávka je již zpracovávána pod číslem: " + order["PayNumber"].AsStringN);

            int payNumber = (int)StormSystem.Binder.GetNewId();
            order["PayNumber"].Value = payNumber;
            order.Save();

            // The reply URL is the absolute address of MuzoResponse.aspx resolved against the
            // page. The amount is PriceTotal in hundredths formatted with "0", which rounds rather
            // than truncates, e.g. 99.9 → "9990". The primary key is sent as MERORDERNUM so
            // CheckResponse can load the order back from it.
            CreateOrder(page, StormCMSSystem.Settings[CMSSettings.SettingsType.MUZOUrl],
                StormCMSSystem.GetFullUrl(page.ResolveUrl("MuzoResponse.aspx"), page),
                keyFile, StormCMSSystem.Settings[CMSSettings.SettingsType.MUZOCertPassword],
                StormCMSSystem.Settings[CMSSettings.SettingsType.MUZOMerchantId], payNumber.ToString(),
                (order["PriceTotal"].AsDoubleN * 100).ToString("0"), "203", "1", order.PrimaryKey.ToString(),
                "Order: " + order["Number"].AsStringN, "1");
        }

        public static bool CheckResponse(System.Web.UI.Page page)
        {
            // Every exception, including a missing certificate, missing order, malformed digest or
            // non-zero PRCODE, is logged and turned into false.
            try
            {
                string payNumber;
                string merOrderNum;
                string md;
                string prCode;
                string srCode;
                string resultText;

                string publicKeyFile = StormCMSSystem.Settings[CMSSettings.SettingsType.MUZOPublicCert];
                if (!File.Exists(publicKeyFile))
                {
                    if (!File.Exists(page.MapPath(publicKeyFile)))
                        throw new Exception("Nenalezen soubor certifikátu: " + publicKeyFile);
                    else
                        publicKeyFile = page.MapPath(publicKeyFile);
                }

                // A false status means the digest did not verify against the gateway certificate.
                bool status = ReceiveReply(page, publicKeyFile, out payNumber, out merOrderNum, out md, out prCode, out srCode, out resultText);

                if (status)
                {
                    DObject order = StormSystem.Binder.GetObject("WM07_Order", merOrderNum);
                    if(order==null)
                        throw new Exception("Chyba kontroly online platby - nenalezena objednávka id: " + merOrderNum + " č. platby: " + payNumber);
                    // Only PRCODE decides success; SRCODE appears only in the error message.
                    if (prCode == "0")
                    {
                        order["PayState"].Value = 1;
                        order.Save();
                        return true;
                    }
                    else
                        throw new Exception(string.Format("Chyba kontroly online platby \n Objednávka: {0} \n Platba: {1} \n Code(PR/SR): {2}/{3}", merOrderNum, payNumber, prCode, srCode));
                }
                else
                    throw new Exception(string.Format("Chyba kontroly online platby \n Objednávka: {0} \n Platba: {1} \n Code(PR/SR): {2}/{3}", merOrderNum, payNumber, prCode, srCode));
            }
            catch (Exception ex)
            {
                StormCMSSystem.LogException(ex);
                return false;
            }
        }

        // CREATE ORDER operation
        public static void CreateOrder(
        System.Web.UI.Page page,
        string urlMuzoCreateOrder,
        string replyUrl, // the response page
        string privateKeyFile,// my certificate, PKCS12 file
        string privateKeyPass,// and PKCS12 file password
        string merchantNumber,// merchant number assigned to the certificate
        string orderNumber,// the unique number
        string amount,// 10000 mean 100.00CZK
        string currency,// 203 is czech Crown
        string depositFlag,// autodeposit
        string merOrderNum,// the number of order
        string description,
        string md
            )
        {
            string url = CreateOrderExt(urlMuzoCreateOrder, replyUrl, privateKeyFile, privateKeyPass, merchantNumber, orderNumber, amount, currency, depositFlag, merOrderNum, description, md);
            // Response.Redirect(url) ends the response by throwing ThreadAbortException, so code
            // after CreateOrder or PayOrder in the caller does not run.
            page.Response.Redirect(url);
        }

        public static bool ReceiveReply(System.Web.UI.Page page,
            string muzoPublicKeyFile, // certificate (PEM) file of MUZOs key with wchich the request was signed
            out string orderNumber, // unique number of order
            out string merOrderNum,
            out string md,
            out string prCode, // pr,sr code, if both zero then the request was successfully performed
            out string srCode,
            out string resultText// result in readable form
            )
        {
            // Request[...] looks in the query string, form, cookies and server variables in turn,
            // so the reply is accepted whether it arrives by GET or POST.
            orderNumber = page.Request["ORDERNUMBER"];
            merOrderNum = page.Request["MERORDERNUM"];
            md = page.Request["MD"];
            prCode = page.Request["PRCODE"];
            srCode = page.Request["SRCODE"];

            // RESULTTEXT is decoded from the raw URL as windows-1250, the same code page Verify
            // hashes with, rather than through the request's own encoding.
            resultText = HttpUtility.ParseQueryString(page.Request.RawUrl,Encoding.GetEncoding("windows-1250"))["RESULTTEXT"];

            string digest = page.Request["DIGEST"];

            return ReceiveReplyExt(muzoPublicKeyFile, orderNumber, merOrderNum, md, prCode, srCode, resultText, digest);
        }

        public static string CreateOrderExt(
                string urlMuzoCreateOrder,
                string replyUrl, //URL on which is the server of merchant and which responds to the response from the MUZO's bank – in the real HTML page
                string privateKeyFile,//PKCS12 file with certificate and private key (filename)
                string privateKeyPass,//password of PKCS12 file
                string merchantNumber,//merchant number assigned to certificate
                string orderNumber,//unique number of order
                string amount,//amount of the order, e.g. 10000 = 100,00 CZK
                string currency,//currenc according to ISO 4217
                string depositFlag,//autodeposit
                string merOrderNum,//number of the order
                string description, //description of the order
                string md//userdata - optional
                    )
        {
            string op = "CREATE_ORDER";
            string sign_text = merchantNumber
              + "|" + op
              + "|" + orderNumber
              + "|" + amount
              + "|" + currency
              + "|" + depositFlag
              + "|" + merOrderNum
              + "|" + replyUrl
              + "|" + description
              + "|" + md;

            string digest = Sign(sign_text, privateKeyFile, privateKeyPass);
            // The signed text uses the raw values, while the URL carries them encoded; the Base64
            // digest needs encoding too because it may contain '+', '/' and '='.
            return urlMuzoCreateOrder.Trim()
            + "?"
            + "MERCHANTNUMBER=" + HttpUtility.UrlEncode(merchantNumber)
            + "&"
            + "OPERATION=" + HttpUtility.UrlEncode(op)
            + "&"
            + "ORDERNUMBER=" + HttpUtility.UrlEncode(orderNumber)
            + "&"
            + "AMOUNT=" + HttpUtility.UrlEncode(amount)
            + "&"
            + "CURRENCY=" + HttpUtility.UrlEncode(currency)
            + "&"
            + "DEPOSITFLAG=" + HttpUtility.UrlEncode(depositFlag)
            + "&"
            + "MERORDERNUM=" + HttpUtility.UrlEncode(merOrderNum)
            + "&"
            + "URL=" + HttpUtility.UrlEncode(replyUrl)
            + "&"
            + "DESCRIPTION=" + HttpUtility.UrlEncode(description)
            + "&"
            + "MD=" + HttpUtility.UrlEncode(md)
            + "&"
            + "DIGEST=" + HttpUtility.UrlEncode(digest);
        }

        public static bool ReceiveReplyExt(string muzoPublicKeyFile,
            string orderNumber,//unique number of order
            string merOrderNum, //order number
            string md, //userdata from request
            string prCode, //pr,sr code, if both are zero the request was successful performed
            string srCode,
            string resultText,//result in readable form
            string digest)
        {
            // Reply fields are appended in a fixed order. MERORDERNUM, MD and RESULTTEXT are
            // skipped entirely when null, while PRCODE and SRCODE always add a separator, e.g.
            // "CREATE_ORDER|7|45|1|0|0|OK".
            string digest_text = "CREATE_ORDER";
            digest_text += ("|" + orderNumber);
            if (merOrderNum != null)
                digest_text += ("|" + merOrderNum);
            if (md != null)
                digest_text += ("|" + md);
            digest_text += ("|" + prCode);

            digest_text += ("|" + srCode);
            if (resultText != null)
                digest_text += ("|" + resultText);

            return Verify(digest_text, digest, muzoPublicKeyFile);
        }

        public static string Sign(string text, string keyFile, string password)
        {
            // SHA-1 is computed over windows-1250 bytes, so non-ASCII text in the description or
            // reply hashes to that code page's bytes.
            SHA1Managed SHhash = new SHA1Managed();
            byte[] hashResult = SHhash.ComputeHash(
                Encoding.GetEncoding("windows-1250").GetBytes(text));

            // The PKCS12 file is read and decrypted on every call; MachineKeySet places the key in
            // the machine store instead of a user profile.
            X509Certificate2 certificate =
                new X509Certificate2(
                    File.ReadAllBytes(keyFile),//certificate is PKCS12 file
                    password,
                    X509KeyStorageFlags.MachineKeySet);

            RSAPKCS1SignatureFormatter formatter =
                new RSAPKCS1SignatureFormatter(certificate.PrivateKey);//get private key from certificate
            // The formatter signs the already computed hash, so the name given here must match the
            // algorithm used above.
            formatter.SetHashAlgorithm("SHA1");     //sign by RSA and encode by base64

            return Convert.ToBase64String(formatter.CreateSignature(hashResult));
        }

        public static bool Verify(string text, string sigb64, string keyFile)
        {
            SHA1Managed SHhash = new SHA1Managed();
            byte[] hashResult = SHhash.ComputeHash(
                Encoding.GetEncoding("windows-1250").GetBytes(text));

            // A null or non-Base64 digest throws here; through CheckResponse that becomes a logged
            // false.
            byte[] sighash = Convert.FromBase64String(sigb64);//decode from base64
            X509Certificate2 certificate =
                new X509Certificate2(keyFile);//certificate is PEM format here

            RSAPKCS1SignatureDeformatter deformatter =
                new RSAPKCS1SignatureDeformatter(certificate.PublicKey.Key);//get public key from certificate
            deformatter.SetHashAlgorithm("SHA1");   //decode by base64 and check by RSA
            // Returns false when the signature does not match the hash under the certificate's
            // public key.
            return deformatter.VerifySignature(hashResult, sighash);
        }
    }
}
