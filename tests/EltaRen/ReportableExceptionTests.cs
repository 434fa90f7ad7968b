using System;
using EltaRen;
using Xunit;

namespace Tests.EltaRen
{
    public class ReportableExceptionTests
    {
        [Fact]
        public void CarriesItsCodeAndMessageAndAWrappedErrorIsACommonException()
        {
            ReportableException notFound = new ReportableException("scrap,WindowNotFound", ErrorCode.ElWndNotFound);
            Assert.Equal(ErrorCode.ElWndNotFound, notFound.ErrorCode);
            Assert.Equal("scrap,WindowNotFound", notFound.Message);

            InvalidOperationException cause = new InvalidOperationException("node gone");
            ReportableException wrapped = new ReportableException("", cause);
            Assert.Equal(ErrorCode.Common_Exception, wrapped.ErrorCode);
            Assert.Same(cause, wrapped.InnerException);
        }
    }
}
