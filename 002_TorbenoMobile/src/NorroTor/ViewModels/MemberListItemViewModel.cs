/*
 * Builds one row of the member list from a UserItem. It exposes the member's name, role and HTML,
 * gathers search terms from them, and opens the member's detail screen. MemberListViewModel
 * filters rows through isMatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Torbeno;
using Torbeno.Mobile.NorroTor.ViewModels;
using AngleSharp.Html.Parser;
using AngleSharp.Html.Dom;
using AngleSharp;
using Cirrious.MvvmCross.ViewModels;

namespace Torbeno.Mobile.NorroTor.ViewModels
{
    public class MemberListItemViewModel : PropertyChangedBase
    {
        private IFragmentNavigationService Navigation;
        private UserItem User;
        private readonly AppContext context;

        public string Title { 
            get { return User.Name; } 
            set { } 
        }

        public string Role { get { return User.Role; } }

        public string UserHtml { get { return User == null ? "" : User.Html; } }

        /// <summary>
        /// Filled only in the constructor. It stays empty when the user is null, so isMatch then
        /// matches nothing but an empty search.
        /// </summary>
        private List<string> TermsForSearch { get; set; } = new List<string>();

        /// <summary>
        /// Case-insensitive substring test over the collected terms, e.g. "ann" matches a term
        /// "Hannah". A null or empty search matches every row.
        /// </summary>
        public bool isMatch(string search)
        {
            if (string.IsNullOrEmpty(search)) return true;
            return TermsForSearch.Any(m => (m ?? "").IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public MemberListItemViewModel(
            AppContext context,
            IFragmentNavigationService navigation,
            UserItem user)
        {
            this.context = context;

            this.Navigation = navigation;

            this.User = user;

            if (User != null)
            {
                if (!string.IsNullOrEmpty(User.Name))
                    TermsForSearch.Add(User.Name);

                if (!string.IsNullOrEmpty(User.Role))
                    TermsForSearch.Add(User.Role);

                var config = Configuration.Default.WithDefaultLoader();
                config.WithCulture("de-DE");
                config.WithLocaleBasedEncoding();
                var browsingContext = new BrowsingContext(config);

                // The whole user HTML is parsed, with a German culture and locale-based encoding,
                // so that its table cells can be read as label/value pairs.
                var doc = new HtmlParser(default(HtmlParserOptions), browsingContext).ParseDocument(User.Html);

                // Workaround for missing Linq Select functions in IElement-Result of CQS - Using Foreach
                var rows = doc.QuerySelectorAll("tr");

                if (rows != null)
                    foreach (var row in rows)
                    {
                        // Rows with fewer than two cells, or with blank text in either cell, are
                        // skipped. Only the second cell's text becomes a term.
                        var col1 = row.QuerySelectorAll("td:nth-child(1)").FirstOrDefault()
                            ?.TextContent;

                        var col2 = row.QuerySelectorAll("td:nth-child(2)").FirstOrDefault()
                            ?.TextContent;

                        if (!string.IsNullOrWhiteSpace(col1) && !string.IsNullOrWhiteSpace(col2))
                            TermsForSearch.Add(col2);
                    }
            }
        }

        public void Detail()
        {
            // The detail view receives the same raw HTML that was parsed here, not the UserItem.
            Navigation.Go(new MemberDetailViewModel(context, Navigation, User.Html));
        }

        public ICommand DetailCommand
        {
            get { return new MvxCommand(Detail); }
        }
    }
}
