/*
 * Builds the header and row controls of the music tables from plain text cells. Library headers
 * and rows share one six-column grid, so header labels line up with their values. Class playlist
 * headers and rows put that same grid in a second column beside a 34-pixel number column. The
 * playlist row itself is a ClassPlaylistRow, so it can show playback progress. ApplyRowDensity
 * makes list items compact and fixed-height.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using TelleZo.Localization;

namespace TelleZo.App;

public static class MusicTableVisuals
{
    /// <summary>
    /// The two star columns split leftover width 2:1.35 for title and artist. The fixed pixel
    /// columns hold BPM, key, bitrate and duration, in the cell order LibraryRow and ClassRow pass.
    /// </summary>
    private const string Columns="2*,1.35*,68,68,88,72";
    public static void ApplyRowDensity(ListBox list)
    {
        var styles=list.Styles;
        // MinHeight 0 keeps any larger minimum from overriding the fixed 28-pixel height, and zero
        // margin packs items edge to edge.
        styles.Add(new Style(s=>s.Is<ListBoxItem>())
        {
            Setters=
            {
                new Setter(Layoutable.HeightProperty,28.0),
                new Setter(Layoutable.MinHeightProperty,0.0),
                new Setter(TemplatedControl.PaddingProperty,new Thickness(12,0)),
                new Setter(Layoutable.MarginProperty,new Thickness(0)),
                new Setter(ContentControl.VerticalContentAlignmentProperty,VerticalAlignment.Center)
            }
        });
    }

    public static Grid Header(IReadOnlyList<string> labels)
    {
        Grid grid=NewGrid();
        for(int i=0;i<labels.Count;i++)
        {
            TextBlock block=new()
            {
                Text=labels[i],
                FontSize=11,
                FontWeight=FontWeight.SemiBold,
                Foreground=new SolidColorBrush(Color.Parse("#8fa4b0"))
            };
            block.Margin=new Thickness(4,2);
            // Each label goes in the column at its own index, so labels must follow the Columns
            // order.
            Grid.SetColumn(block,i);
            grid.Children.Add(block);
        }

        return grid;
    }

    public static Control LibraryRow(MusicLibraryTrack track)
    {
        Grid row=Row([track.DisplayTitle,track.DisplayArtist,track.DisplayBpm,track.DisplayKeyCode,track.DisplayBitrate,track.DisplayDuration]);
        // The tooltip shows the source path, with the error on a second line when one is present.
        ToolTip.SetTip(row,track.Error is null?track.SourcePath:track.SourcePath+"\n"+track.Error);
        return row;
    }

    public static Control ClassRow(Guid songInstanceId,int number,string title,string artist,string bpm,string key,string bitrate,string duration)
    {
        // The row's progress overlay spans both of these columns, so playback shading covers the
        // number as well as the values.
        ClassPlaylistRow row=new(songInstanceId){ColumnDefinitions=new ColumnDefinitions("34,*")};
        TextBlock indexBlock=new()
        {
            Text=number.ToString(),
            FontSize=12,
            Foreground=new SolidColorBrush(Color.Parse("#c7ef55")),
            Margin=new Thickness(5,2),
            VerticalAlignment=VerticalAlignment.Center
        };
        row.Children.Add(indexBlock);
        Grid values=Row([title,artist,bpm,key,bitrate,duration]);
        Grid.SetColumn(values,1);
        row.Children.Add(values);
        return row;
    }

    public static Grid ClassHeader()
    {
        // The "#" label sits in the same 34-pixel column that ClassRow uses for the track number.
        Grid grid=new(){ColumnDefinitions=new ColumnDefinitions("34,*"),Children={new TextBlock
        {
            Text="#",
            FontSize=11,
            Foreground=new SolidColorBrush(Color.Parse("#8fa4b0")),
            Margin=new Thickness(5,2)
        }}};
        Grid values=Header([Loc.T("Ui.Title"),Loc.T("Ui.Artist"),"BPM",Loc.T("Ui.Key"),Loc.T("Ui.Bitrate"),Loc.T("Ui.Duration")]);
        Grid.SetColumn(values,1);
        grid.Children.Add(values);
        return grid;
    }

    private static Grid Row(IReadOnlyList<string> values)
    {
        Grid grid=NewGrid();
        for(int i=0;i<values.Count;i++)
        {
            TextBlock block=new()
            {
                Text=values[i],
                FontSize=12,
                TextTrimming=TextTrimming.CharacterEllipsis,
                Margin=new Thickness(4,2),
                VerticalAlignment=VerticalAlignment.Center
            };
            Grid.SetColumn(block,i);
            grid.Children.Add(block);
        }

        return grid;
    }

    private static Grid NewGrid()=>new Grid{ColumnDefinitions=new ColumnDefinitions(Columns),HorizontalAlignment=HorizontalAlignment.Stretch};
}
