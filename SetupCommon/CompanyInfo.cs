namespace Prisarix.SetupCommon
{
    /// <summary>
    /// Информация о компании.
    /// </summary>
    public class CompanyInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CompanyInfo"/> class.
        /// </summary>
        /// <param name="companyName">Название компании.</param>
        public CompanyInfo(string companyName)
        {
            CompanyName = companyName;
        }

        public string CompanyName { get; }
    }
}
