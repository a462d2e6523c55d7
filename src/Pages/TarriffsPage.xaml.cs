/*
 * Builds a page that, once its XAML is initialized, fills a list with the pack URI of a single
 * tariff slide image.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;


namespace Obsidian.Pages
{
    public partial class TarriffsPage : Page
    {
        private int currentIndex;
        private List<string> imagePaths = new List<string>();

        public TarriffsPage()
        {
            InitializeComponent();
            LoadImages();
           
        }

        private void LoadImages()
        {
            try
            {
                // The list is replaced rather than appended to, so after construction it holds
                // exactly that one slide.
                imagePaths = new List<string>()
                {

                    "pack://application:,,,/Images/Слайд1.PNG"

                };
                
            }
            catch (Exception)
            {
                
            }
        }

    }
}
