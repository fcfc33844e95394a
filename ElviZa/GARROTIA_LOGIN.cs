namespace ElviZa
{
    public class GARROTIA_LOGIN
    {
        // 1: the CA's answer comes in as CertInfo JSON.
        public static int StyleofGen = 0;
    }
}
